/*
 * Reads Vorbis comment tags from a FLAC file into a dictionary keyed by
 * FlacVorbisCommentParameterType, lets callers overwrite them from a details table, a Sound entity
 * or a search-result row, and writes them back into the file. Either Create or Open must run
 * first, because both set the open flag and the file name that every setter and Write check. The
 * fill methods map database column names to tag types through the shared db2flaccolumns table and
 * store values through SetFlacParameter. Write copies the file to a temporary .flac, rebuilds its
 * Vorbis comment block there, and then swaps the copy in for the original.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;

using FlacLibSharp;
using elvezo.Helper;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.Database.Domain.Entities;

//---------------------------------------------------------------------------

namespace elvezo.Chunks.Writers
{
    /// <summary>
    /// One instance holds the tags of one file at a time; Clear, Create and Open reset it for
    /// reuse, though the fields mask survives a reset.
    /// </summary>
    public class FLACVorbisCommentWriter : IDisposable
    {
        //--------------------------------------------------------------------

        private const int READ_SIZE = 3 * 64 * 1024;
        //--------------------------------------------------------------------

        private string fileName;
        /// <summary>
        /// Prefix used in the error messages shown or logged by the fill methods and Write.
        /// </summary>
        private const string className = "FlacWriter";
        public string FileName { get { return fileName; } }


        /// <summary>
        /// Working set of tag values, filled by Open and the setters and read by Write, which skips
        /// entries whose value is an empty string.
        /// </summary>
        private Dictionary<FlacVorbisCommentParameterType, string> flacTags = new Dictionary<FlacVorbisCommentParameterType, string>();

        /// <summary>
        /// Block read by the last successful Open, or null when the file had none; Write can take
        /// such a block as its vc argument.
        /// </summary>
        private FlacLibSharp.VorbisComment vorbisComment;
        public FlacLibSharp.VorbisComment VorbisComment
        {
            get
            {
                return vorbisComment;
            }
            set { vorbisComment = value; }
        }

        /// <summary>
        /// Set only when Open found a Vorbis comment block in the file.
        /// </summary>
        private bool exists;
        /// <summary>
        /// Gate for GetFlacParameter, SetFlacParameter and Write; only a successful Create or Open
        /// sets it, and Clear resets it.
        /// </summary>
        private bool open;

        /// <summary>
        /// Each tag type read or set is ORed in as its numeric value, so this acts as a bit mask of
        /// touched types; Clear does not reset it, so it keeps growing across Create and Open calls
        /// on the same instance.
        /// </summary>
        private ulong fields;
        public ulong Fields { get { return fields; } }

        /// <summary>
        /// Maps lower-case database column names, with underscores for spaces, to tag types; its 17
        /// keys are the same names CheckFieldInList accepts, and FillFromSound and both
        /// FillFromResults overloads walk these keys to decide which columns to copy.
        /// </summary>
        private static Dictionary<string, FlacVorbisCommentParameterType> db2flaccolumns = new Dictionary<string, FlacVorbisCommentParameterType>
        {
            { "cd_title", FlacVorbisCommentParameterType.ALBUM },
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
            { "notes", FlacVorbisCommentParameterType.LICENSE},
            { "unique_id", FlacVorbisCommentParameterType.ISRC},
            { "cue_number", FlacVorbisCommentParameterType.TRACKNUMBER}
        };



        //--------------------------------------------------------------------
        //Reading functions
        //--------------------------------------------------------------------

        /// <summary>
        /// Clean up before open.
        /// </summary>
        public FLACVorbisCommentWriter()
        {
            // Starts from the same empty state Clear produces, with no file and open set to false.
            Clear();
        }

        //--------------------------------------------------------------------

        /// <summary>
        /// Set all parameters to beginning positions and file to null.
        /// </summary>
        public void Clear()
        {
            // Only the name, the two flags and the tag dictionary are reset here; the
            // VorbisComment property and the fields mask keep their old values.
            fileName = "";
            exists = false;
            open = false;

            flacTags.Clear();
        }

        //--------------------------------------------------------------------

        /// <summary>
        /// Make any cleanup before closing the file.
        /// </summary>
        public void Close()
        {
            // Closing does exactly what Clear does; no file handle is held between calls, because
            // Open and Write each dispose their FlacFile before returning.
            Clear();
        }

        //--------------------------------------------------------------------

        /// <summary>
        /// Check fieldName in list of available fields
        /// </summary>
        /// <param name="fieldName"></param>
        public static bool CheckFieldInList(string fieldName)
        {
            // The name is first lower-cased and then has spaces turned into underscores, so "Track
            // Title" becomes "track_title" and returns true; a null name throws.
            bool result = false;

            // These cases cover the same 17 names as the keys of db2flaccolumns, so a name
            // accepted here also maps to a tag type in GetFlacParameterType.
            switch (fieldName.ToLower().Replace(" ", "_"))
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

                    result = true;
                    break;
            }

            return result;
        }

        //--------------------------------------------------------------------

        /// <summary>
        /// Get FLAC vorbis comment field type for columnName
        /// </summary>
        /// <param name="columnName"></param>
        /// <returns></returns>
        public static ulong GetFlacParameterType(string columnName)
        {
            // NONE is returned for names that are not in the table, and the fill methods use that
            // value to skip the row.
            FlacVorbisCommentParameterType result = FlacVorbisCommentParameterType.NONE;

            // Spaces are replaced before lower-casing, which yields the same key as
            // CheckFieldInList; for example "Unique ID" becomes "unique_id" and maps to ISRC.
            string columnlower = columnName.Replace(" ", "_").ToLower();
            if (!db2flaccolumns.ContainsKey(columnlower)) return (ulong)result;

            result = db2flaccolumns[columnlower];

            return (ulong)result;
        }

        //--------------------------------------------------------------------

        /// <summary>
        /// Get flac vorbis comment parameter value by type
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public string GetFlacParameter(FlacVorbisCommentParameterType type)
        {
            // An empty string comes back both for a file that is not open and for a tag that was
            // never set, so callers cannot tell these cases apart from a tag stored as empty.
            string result = "";

            if (!open)
            {
                elvezo.Helper.Utils.LogWrite(LogEventType.ERROR, "FlacWriter: try to get Flac Vorbis comment field for not opened file");
                return result;
            }

            if (flacTags.ContainsKey(type))
            {
                return flacTags[type];
            }

            return "";
        }

        //--------------------------------------------------------------------

        /// <summary>
        /// Set flac vorbis comment parameter value by type
        /// </summary>
        public bool SetFlacParameter(FlacVorbisCommentParameterType type, string value)
        {
            // Refusing to set values before Create or Open is what makes every fill method fail on
            // its first non-empty mapped value.
            if (!open)
            {
                elvezo.Helper.Utils.LogWrite(LogEventType.ERROR, "FlacWriter: try to set iXML field for not opened file");
                return false;
            }

            // The type is recorded in the mask even when the new value equals the old one.
            fields |= (ulong)type;

            // An existing value is overwritten, so the last write to a type wins.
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

        //--------------------------------------------------------------------

        /// <summary>
        /// Creates FlacVorbisCommentChunk object from file
        /// </summary>
        public bool Create(string fName)
        {
            // Create only checks that the name looks like a FLAC file and reads nothing, so
            // flacTags starts empty and Write builds the block from scratch or from the file's
            // current block.
            Clear();

            if (Utils.isFlacFile(fName) == false)
            {
                return false;
            }

            open = true;
            fileName = fName;
            return true;
        }

        //--------------------------------------------------------------------

        /// <summary>
        /// Reads flac vorbis comments block
        /// </summary>
        public bool Open(string fName)
        {
            // Clear runs first, so a failed Open leaves open set to false and the previous file's
            // tags gone.
            Clear();

            if (Utils.isFlacFile(fName) == false)
            {
                return false;
            }

            try
            {
                // The library object is disposed when this block ends; only the tag strings copied
                // into flacTags and the reference stored in VorbisComment remain.
                using (FlacFile flac = new FlacFile(fName))
                {
                    FlacLibSharp.VorbisComment vc = flac.VorbisComment;

                    // The property is assigned before the null check, so a file without a comment
                    // block leaves it null.
                    VorbisComment = vc;

                    // When there is no block the method still succeeds with no tags, and a later
                    // Write then adds a new block.
                    if (vc != null)
                    {
                        exists = true;

                        foreach (var tag in vc)
                        {
                            // Keys are upper-cased, so "album" and "Album" both match the ALBUM
                            // case; any key without a case here is ignored and is not kept in
                            // flacTags.
                            switch (tag.Key.ToUpper())
                            {
                                case "ALBUM":
                                    // Each case stores the value as text, replacing a value stored
                                    // earlier for the same type, and then records the type in the
                                    // mask.
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.ALBUM)) { flacTags[FlacVorbisCommentParameterType.ALBUM] = tag.Value.ToString(); } else { flacTags.Add(FlacVorbisCommentParameterType.ALBUM, tag.Value.ToString()); };
                                    fields |= (ulong)FlacVorbisCommentParameterType.ALBUM;
                                    break;

                                case "ARTIST":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.ARTIST)) { flacTags[FlacVorbisCommentParameterType.ARTIST] = tag.Value.ToString(); } else { flacTags.Add(FlacVorbisCommentParameterType.ARTIST, tag.Value.ToString()); };
                                    fields |= (ulong)FlacVorbisCommentParameterType.ARTIST;
                                    break;

                                case "COMMENT":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.COMMENT)) { flacTags[FlacVorbisCommentParameterType.COMMENT] = tag.Value.ToString(); } else { flacTags.Add(FlacVorbisCommentParameterType.COMMENT, tag.Value.ToString()); };
                                    fields |= (ulong)FlacVorbisCommentParameterType.COMMENT;
                                    break;

                                case "COMPOSER":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.COMPOSER)) { flacTags[FlacVorbisCommentParameterType.COMPOSER] = tag.Value.ToString(); } else { flacTags.Add(FlacVorbisCommentParameterType.COMPOSER, tag.Value.ToString()); };
                                    fields |= (ulong)FlacVorbisCommentParameterType.COMPOSER;
                                    break;

                                case "CONTACT":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.CONTACT)) { flacTags[FlacVorbisCommentParameterType.CONTACT] = tag.Value.ToString(); } else { flacTags.Add(FlacVorbisCommentParameterType.CONTACT, tag.Value.ToString()); };
                                    fields |= (ulong)FlacVorbisCommentParameterType.CONTACT;
                                    break;

                                case "COPYRIGHT":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.COPYRIGHT)) { flacTags[FlacVorbisCommentParameterType.COPYRIGHT] = tag.Value.ToString(); } else { flacTags.Add(FlacVorbisCommentParameterType.COPYRIGHT, tag.Value.ToString()); };
                                    fields |= (ulong)FlacVorbisCommentParameterType.COPYRIGHT;
                                    break;

                                case "DATE":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.DATE)) { flacTags[FlacVorbisCommentParameterType.DATE] = tag.Value.ToString(); } else { flacTags.Add(FlacVorbisCommentParameterType.DATE, tag.Value.ToString()); };
                                    fields |= (ulong)FlacVorbisCommentParameterType.DATE;
                                    break;

                                case "DESCRIPTION":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.DESCRIPTION)) { flacTags[FlacVorbisCommentParameterType.DESCRIPTION] = tag.Value.ToString(); } else { flacTags.Add(FlacVorbisCommentParameterType.DESCRIPTION, tag.Value.ToString()); };
                                    fields |= (ulong)FlacVorbisCommentParameterType.DESCRIPTION;
                                    break;

                                case "GENRE":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.GENRE)) { flacTags[FlacVorbisCommentParameterType.GENRE] = tag.Value.ToString(); } else { flacTags.Add(FlacVorbisCommentParameterType.GENRE, tag.Value.ToString()); };
                                    fields |= (ulong)FlacVorbisCommentParameterType.GENRE;
                                    break;

                                case "ISRC":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.ISRC)) { flacTags[FlacVorbisCommentParameterType.ISRC] = tag.Value.ToString(); } else { flacTags.Add(FlacVorbisCommentParameterType.ISRC, tag.Value.ToString()); };
                                    fields |= (ulong)FlacVorbisCommentParameterType.ISRC;
                                    break;

                                case "LICENSE":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.LICENSE)) { flacTags[FlacVorbisCommentParameterType.LICENSE] = tag.Value.ToString(); } else { flacTags.Add(FlacVorbisCommentParameterType.LICENSE, tag.Value.ToString()); };
                                    fields |= (ulong)FlacVorbisCommentParameterType.LICENSE;
                                    break;

                                case "LOCATION":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.LOCATION)) { flacTags[FlacVorbisCommentParameterType.LOCATION] = tag.Value.ToString(); } else { flacTags.Add(FlacVorbisCommentParameterType.LOCATION, tag.Value.ToString()); };
                                    fields |= (ulong)FlacVorbisCommentParameterType.LOCATION;
                                    break;

                                case "ORGANIZATION":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.ORGANIZATION)) { flacTags[FlacVorbisCommentParameterType.ORGANIZATION] = tag.Value.ToString(); } else { flacTags.Add(FlacVorbisCommentParameterType.ORGANIZATION, tag.Value.ToString()); };
                                    fields |= (ulong)FlacVorbisCommentParameterType.ORGANIZATION;
                                    break;

                                case "PUBLISHER":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.PUBLISHER)) { flacTags[FlacVorbisCommentParameterType.PUBLISHER] = tag.Value.ToString(); } else { flacTags.Add(FlacVorbisCommentParameterType.PUBLISHER, tag.Value.ToString()); };
                                    fields |= (ulong)FlacVorbisCommentParameterType.PUBLISHER;
                                    break;

                                case "TITLE":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.TITLE)) { flacTags[FlacVorbisCommentParameterType.TITLE] = tag.Value.ToString(); } else { flacTags.Add(FlacVorbisCommentParameterType.TITLE, tag.Value.ToString()); };
                                    fields |= (ulong)FlacVorbisCommentParameterType.TITLE;
                                    break;

                                case "TRACKNUMBER":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.TRACKNUMBER)) { flacTags[FlacVorbisCommentParameterType.TRACKNUMBER] = tag.Value.ToString(); } else { flacTags.Add(FlacVorbisCommentParameterType.TRACKNUMBER, tag.Value.ToString()); };
                                    fields |= (ulong)FlacVorbisCommentParameterType.TRACKNUMBER;
                                    break;

                                case "VERSION":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.VERSION)) { flacTags[FlacVorbisCommentParameterType.VERSION] = tag.Value.ToString(); } else { flacTags.Add(FlacVorbisCommentParameterType.VERSION, tag.Value.ToString()); };
                                    fields |= (ulong)FlacVorbisCommentParameterType.VERSION;
                                    break;
                            }
                        }
                    }
                }

            }
            catch
            {
                // Any library or I/O failure is reported through SetMark and ends the method with
                // open still false, although some tags and mask bits may already be set.
                Utils.SetMark("FlacWriter: Read Error!", true, false);
                return false;
            }

            // The flag and name are set only after the whole block has been read without error.
            open = true;
            fileName = fName;

            return true;
        }

        //--------------------------------------------------------------------

        /// <summary>
        /// Fill flac metadata from iXML settings 
        /// </summary>
        /// <param name="detailsTable"></param>
        /// <returns></returns>
        public bool FillFromDetails(DataTable detailsTable)
        {
            try
            {
                // Locking on the table blocks other code that also locks it, so rows are not
                // changed while they are read here.
                lock (detailsTable)
                {
                    foreach (DataRow r in detailsTable.Rows)
                    {
                        // Rows must have "Field" and "Value" columns; a missing column throws and
                        // is reported by the catch below.
                        string columnName = r["Field"].ToString();
                        string columnValue = r["Value"].ToString();

                        // Empty values are skipped, so the value already in flacTags for that type
                        // stays as it was.
                        if (columnValue == string.Empty)
                            continue;

                        // Field names that do not map to a tag type, such as anything outside the
                        // 17 known columns, are skipped silently.
                        ulong type = GetFlacParameterType(columnName);
                        if (type == (ulong)FlacVorbisCommentParameterType.NONE) continue;

                        fields |= type;

                        // This fails only when the file is not open; rows processed before the
                        // failure keep their new values.
                        if (SetFlacParameter((FlacVorbisCommentParameterType)type, columnValue) == false)
                        {
                            Utils.ShowMessage(LogEventType.ERROR, className + string.Format(": Couldn't set FLAC Vorbis comment parameter {0} for file", columnName), Path.GetFileName(fileName), null);
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a missing column, ends the fill early with false.
                Utils.ShowMessage(LogEventType.ERROR, "FlacWriter: Couldn't fill FLAC from details for file", Path.GetFileName(fileName), ex.ToString(), null);
                return false;
            }
            return true;
        }

        //--------------------------------------------------------------------

        /// <summary>
        /// Fill flac metadata from database
        /// </summary>
        /// <param name="sound"></param>
        /// <returns></returns>
        public bool FillFromSound(Sound sound)
        {
            try
            {
                // The keys come from the mapping table, so the type found below is never NONE and
                // no NONE check is needed.
                foreach (var field in db2flaccolumns.Keys)
                {
                    // A null column value becomes an empty string and is skipped like an empty
                    // value, leaving the tag already in flacTags unchanged.
                    string val = sound.GetValue(field) == null ? "" : sound.GetValue(field).ToString();

                    if (val == string.Empty)
                        continue;

                    ulong type = GetFlacParameterType(field);
                    
                    // The type is ORed in here and again inside SetFlacParameter, which leaves the
                    // mask unchanged.
                    fields |= type;

                    if (SetFlacParameter((FlacVorbisCommentParameterType)type, val) == false)
                    {
                        Utils.ShowMessage(LogEventType.ERROR, className + string.Format(": Couldn't set FLAC Vorbis comment parameter {0} for file", field), Path.GetFileName(fileName), null);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // A null sound or an exception from GetValue lands here and returns false.
                Utils.ShowMessage(LogEventType.ERROR, className, "Couldn't fill FLAC from Sound entity", ex.ToString(), null);
                return false;
            }

            return true;
        }

        //--------------------------------------------------------------------

        /// <summary>
        /// Fill flac metadata from searched results
        /// </summary>
        /// <param name="id"></param>
        /// <param name="selectedSounds"></param>
        /// <returns></returns>
        public bool FillFromResults(long id, List<SoundViewModel> selectedSounds)
        {
            try
            {
                // The whole list is scanned; every entry whose id matches is applied, so with
                // duplicate ids the last one's non-empty values win, and if no entry matches the
                // method returns true without changing anything.
                for (int i = 0; i < selectedSounds.Count; i++)
                {
                    var sound = selectedSounds[i];

                    if (sound.id == id)
                    {
                        foreach (var field in db2flaccolumns.Keys)
                        {
                            // Columns are read with the same null-to-empty rule as FillFromSound.
                            string val = sound.GetValue(field) == null ? "" : sound.GetValue(field).ToString();

							if (val == string.Empty)
								continue;

							ulong type = GetFlacParameterType(field);                           

                            fields |= type;

                            // A closed file makes this fail on the first non-empty value, and the
                            // scan then stops.
                            if (SetFlacParameter((FlacVorbisCommentParameterType)type, val) == false)
                            {
                                Utils.ShowMessage(LogEventType.ERROR, className + string.Format(": Couldn't set FLAC Vorbis comment parameter {0} for file", field), Path.GetFileName(fileName), null);
                                return false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A null list or an exception from GetValue ends the method with false.
                Utils.ShowMessage(LogEventType.ERROR, className, "Couldn't fill Flac from database for id = " + id, ex.ToString(), null);
                return false;
            }

            return true;
        }

        //--------------------------------------------------------------------

        /// <summary>
        /// Fill flac metadata from database
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool FillFromResults(long id)
        {
            try
            {
                // The rows come from the shared ResultsViewModel instance rather than from an
                // argument, so the result depends on what that view currently holds.
                for (int i = 0; i < ResultsViewModel.Instance.SoundTable.Count; i++)
                {
                    var sound = ResultsViewModel.Instance.SoundTable[i];

                    if (sound.id == id)
                    {
                        foreach (var field in db2flaccolumns.Keys)
                        {
                            // The same column loop as the list overload runs for each row whose id
                            // matches.
                            string val = sound.GetValue(field) == null ? "" : sound.GetValue(field).ToString();

							if (val == string.Empty)
								continue;

							ulong type = GetFlacParameterType(field);                            

                            fields |= type;

                            if (SetFlacParameter((FlacVorbisCommentParameterType)type, val) == false)
                            {
                                Utils.ShowMessage(LogEventType.ERROR, className + string.Format(": Couldn't set FLAC Vorbis comment parameter {0} for file", field), Path.GetFileName(fileName), null);
                                return false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the shared table or from GetValue are reported with the id and
                // give false.
                Utils.ShowMessage(LogEventType.ERROR, className, "Couldn't fill Flac from database for id = " + id, ex.ToString(), null);
                return false;
            }

            return true;
        }



        //---------------------------------------------------------------------
        // Writing functions
        //---------------------------------------------------------------------

        /// <summary>
        /// Writes flac vavis comments block to file
        /// </summary>
        public bool Write(FlacLibSharp.VorbisComment vc, List<MetadataBlock> mdbs, bool IsChanged)
        {
            // A name that is neither a FLAC file nor a temp file counts as success and nothing is
            // written.
            if (!Utils.isFlacFile(fileName) && !Utils.isTempFile(fileName))
            {
                return true;
            }

            // This runs after the file-type check, so an unopened writer on a non-FLAC name still
            // returns true.
            if (!open)
            {
                Utils.ShowMessage(LogEventType.ERROR, "FlacWriter: try to write FLAC vorbis comments in not opened file", Path.GetFileName(fileName), null);
                return false;
            }

            // clear readonly attributes if need
            try
            {
                // A read-only original has to become writable first, because File.Delete below
                // cannot remove it otherwise.
                FileInfo fi = new FileInfo(fileName);

                if (fi.IsReadOnly)
                    fi.IsReadOnly = false;
            }
            catch (Exception ex)
            {
                elvezo.Helper.Utils.LogWrite(LogEventType.ERROR, className + string.Format(": Couldn't set writable attribute for file {0}\n{1}", Path.GetFileName(fileName), ex.ToString()));
                return false;
            }

            // All editing happens on a copy, so the original file stays untouched until the
            // library has saved the copy without error.
            string tempFile = Path.ChangeExtension(elvezo.Helper.Utils.GetTempFileName(), ".flac");

            // Position of the removed comment block in the metadata list, kept so the rebuilt
            // block goes back to the same place; -1 means append.
            int ind = -1;
            
            try
            {
                // Copying before any edit means a failure in the library leaves the original as it
                // was, and the finally block then removes the copy.
                File.Copy(fileName, tempFile);

                using (FlacLibSharp.FlacFile flac = new FlacLibSharp.FlacFile(tempFile))
                {
                    FlacLibSharp.VorbisComment vorbisCom;

                    // A caller-supplied block takes precedence over the one in the file, so tags
                    // in that block that are not in flacTags are kept.
                    if (vc != null)
						vorbisCom = vc;
                    else
                        vorbisCom = flac.VorbisComment;

					// A new empty block is used only when neither the caller nor the file supplied
					// one; the removal search is skipped then, and ind stays -1.
					if (vorbisCom == null)
					{
						vorbisCom = new FlacLibSharp.VorbisComment();
					}
					else
					{ 
						// The first block whose runtime type is named VorbisComment is removed, so
						// the block added below replaces it instead of standing beside it.
						for (int i = 0; i < flac.Metadata.Count; i++)
						{
							var m = flac.Metadata[i];

							// If the caller supplied a block but the file has none, nothing
							// matches and the new block is appended at the end.
							if (m.GetType().Name.Equals("VorbisComment"))
							{
								flac.Metadata.Remove(m);
								ind = i;
								break;
							}
						}
					}

                    // Only types in flacTags with a non-empty value are written; types not present
                    // there keep whatever the block already held.
                    foreach (var type in flacTags.Keys)
                    {
                        string value = flacTags[type];

                        if (value == "") continue;                        

                        switch ((ulong)type)
                        {
                            // Album, artist, date, genre, title and track number go through the
                            // library's typed properties; the other tags use ContainsField with
                            // Replace or Add, so each is replaced in place when present and added
                            // otherwise.
                            case (ulong)FlacVorbisCommentParameterType.ALBUM:
                                vorbisCom.Album.Value = value;
                                break;
                            case (ulong)FlacVorbisCommentParameterType.ARTIST:
                                vorbisCom.Artist.Value = value;
                                break;
                            case (ulong)FlacVorbisCommentParameterType.COMMENT:
                                if (vorbisCom.ContainsField("COMMENT"))
                                    vorbisCom.Replace("COMMENT", value);
                                else
                                    vorbisCom.Add("COMMENT", value);
                                break;
                            case (ulong)FlacVorbisCommentParameterType.COMPOSER:
                                if (vorbisCom.ContainsField("COMPOSER"))
                                    vorbisCom.Replace("COMPOSER", value);
                                else
                                    vorbisCom.Add("COMPOSER", value);
                                break;
                            case (ulong)FlacVorbisCommentParameterType.CONTACT:
                                if (vorbisCom.ContainsField("CONTACT"))
                                    vorbisCom.Replace("CONTACT", value);
                                else
                                    vorbisCom.Add("CONTACT", value);
                                break;
                            case (ulong)FlacVorbisCommentParameterType.COPYRIGHT:
                                if (vorbisCom.ContainsField("COPYRIGHT"))
                                    vorbisCom.Replace("COPYRIGHT", value);
                                else
                                    vorbisCom.Add("COPYRIGHT", value);
                                break;
                            case (ulong)FlacVorbisCommentParameterType.DATE:
                                vorbisCom.Date.Value = value;
                                break;
                            case (ulong)FlacVorbisCommentParameterType.DESCRIPTION:
                                if (vorbisCom.ContainsField("DESCRIPTION"))
                                    vorbisCom.Replace("DESCRIPTION", value);
                                else
                                    vorbisCom.Add("DESCRIPTION", value);
                                break;
                            case (ulong)FlacVorbisCommentParameterType.GENRE:
                                vorbisCom.Genre.Value = value;
                                break;
                            case (ulong)FlacVorbisCommentParameterType.ISRC:
                                // When IsChanged is true the ISRC value is written as an empty
                                // string instead of the stored one, which blanks the tag.
                                if (IsChanged) value = "";

                                if (vorbisCom.ContainsField("ISRC"))
                                    vorbisCom.Replace("ISRC", value);
                                else
                                    vorbisCom.Add("ISRC", value);
                                break;
                            case (ulong)FlacVorbisCommentParameterType.LICENSE:
                                if (vorbisCom.ContainsField("LICENSE"))
                                    vorbisCom.Replace("LICENSE", value);
                                else
                                    vorbisCom.Add("LICENSE", value);

                                break;
                            case (ulong)FlacVorbisCommentParameterType.LOCATION:
                                if (vorbisCom.ContainsField("LOCATION"))
                                    vorbisCom.Replace("LOCATION", value);
                                else
                                    vorbisCom.Add("LOCATION", value);
                                break;
                            case (ulong)FlacVorbisCommentParameterType.ORGANIZATION:
                                if (vorbisCom.ContainsField("ORGANIZATION"))
                                    vorbisCom.Replace("ORGANIZATION", value);
                                else
                                    vorbisCom.Add("ORGANIZATION", value);
                                break;
                            case (ulong)FlacVorbisCommentParameterType.PUBLISHER:
                                if (vorbisCom.ContainsField("PUBLISHER"))
                                    vorbisCom.Replace("PUBLISHER", value);
                                else
                                    vorbisCom.Add("PUBLISHER", value);
                                break;
                            case (ulong)FlacVorbisCommentParameterType.TITLE:
                                vorbisCom.Title.Value = value;
                                break;
                            case (ulong)FlacVorbisCommentParameterType.TRACKNUMBER:
                                vorbisCom.TrackNumber.Value = value;
                                break;
                            case (ulong)FlacVorbisCommentParameterType.VERSION:
                                if (vorbisCom.ContainsField("VERSION"))
                                    vorbisCom.Replace("VERSION", value);
                                else
                                    vorbisCom.Add("VERSION", value);
                                break;
                        }
                    }

                    // The block goes back at its old index when one was removed; otherwise it is
                    // appended after the existing blocks.
                    if (ind == -1)
                        flac.Metadata.Add(vorbisCom);
                    else
						flac.Metadata.Insert(ind, vorbisCom);

                    // Of the supplied blocks, only the first whose type name contains "picture"
                    // (in any case) is added, after all current metadata.
                    if (mdbs != null)
                    {
                        foreach (var block in mdbs)
                        {
                            if (block.GetType().Name.ToLower().Contains("picture"))
                            {
                                flac.Metadata.Add(block);
                                break;
                            }
                        }
                    }

                    // The library writes the edited metadata into the temp copy; the original file
                    // is replaced only after this returns.
                    flac.Save();
                }

                // File.Move will not overwrite an existing file, so the original must be deleted
                // before the temp copy takes its name. If Move throws after Delete, the finally
                // block keeps the temp file so the audio is not lost.
                File.Delete(fileName);
                // After a successful move the temp path no longer exists, so the finally block
                // finds nothing to delete.
                File.Move(tempFile, fileName);
            }
            catch (Exception ex)
            {
                // Errors from the copy, the library or the swap are logged as warnings and give
                // false; the finally block still runs.
                elvezo.Helper.Utils.LogWrite(LogEventType.WARNING, "FlacWriter: Couldn't add FLAC Vorbis comments to file" + Path.GetFileName(fileName) + "\n" + ex.ToString());
                return false;
            }
            finally
            {
                // The copy is deleted only while the original still exists, which covers failures
                // before the swap; if the original is gone, the copy is kept as the only remaining
                // audio.
                if (File.Exists(tempFile) && File.Exists(fileName))
                {
                    try
                    {
                        File.Delete(tempFile);
                    }
                    catch (Exception ex) 
                    {
                        elvezo.Helper.Utils.LogWrite(LogEventType.WARNING, "FlacWriter: Couldn't delete temp. file " + tempFile + "\n" + ex.ToString());
                    }
                }
            }

            return true;
        }



        //---------------------------------------------------------------------
        // IDisposable implementation
        //---------------------------------------------------------------------

        void IDisposable.Dispose()
        {
            // Because Dispose is implemented explicitly, it runs only through an IDisposable
            // reference or a using statement, and it resets the instance through Close.
            Close();
        }
    }
}
