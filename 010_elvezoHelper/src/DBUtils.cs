using System;
using System.Data.Common;
using System.Linq;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Data;
using Microsoft.Data.Sqlite;
using System.Threading.Tasks;
using SQLitePCL;
namespace elvezo.Helper
{
    /// <summary>
    /// Holds only static members. Every method that opens a connection builds its own with Pooling
    /// off, so no connection is shared between calls; the only process-wide state touched is the
    /// native provider that CreateDatabase installs.
    /// </summary>
    public static class DBUtils
    {
        #region HELPER QUERIES
        /// <summary>
        /// Copies an older-layout database, attached under the alias OldDB, into a freshly created
        /// one. Sound rows keep their ids, every copied row gets is_split -1, and the newer sound
        /// columns missing from the list take their table defaults or NULL. Only the listed imports
        /// columns are read, so DateScanned is seeded from DateAdded. groups and imports_sound use
        /// select *, so their column order must match in both databases.
        /// </summary>
        public static readonly string insert_newDB_from_oldDB =
             @"insert into sound (id, path, filename, description, length, bit_depth, channels, date_added, sample_rate, type, cd_title, artist, coding_history, original_date, originator_ref, originator, timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name, rating,	tape, scene, sync_point, take, track_title, composer, designer, publisher, folder, genre, keywords, copyright, recordist, manufacturer, notes, microphone, directory, is_split) select id, path, filename, description, length, bit_depth, channels, date_added, sample_rate, type, cd_title, artist, coding_history, original_date, originator_ref, originator, timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name, rating, tape, scene, sync_point, take, track_title, composer, designer, publisher, folder, genre, keywords, copyright, recordist, manufacturer, notes, microphone, directory, -1 from OldDB.sound;" +
@"insert into imports (idImport, DateAdded, DateScanned, ImportName, FolderPath, idGroup, isDimmed, useDriveId) select idImport, DateAdded, DateAdded, ImportName, FolderPath, idGroup, isDimmed, useDriveId from OldDB.imports;" +
@"insert into groups select * from OldDB.groups;" +
@"insert into imports_sound select * from OldDB.imports_sound;";

        /// <summary>
        /// Appends every sound row of a database attached as CPDB. id is left out so the target
        /// assigns fresh ids, is_cloudpack is forced to 1 and is_split to -1. When the triggers
        /// from CreateDatabase exist, sound_insert adds each new row to v_sound.
        /// </summary>
        public static readonly string add_Current_from_CPDB =
            @"insert into sound (path, filename, description, length, bit_depth, channels, date_added, sample_rate, type, cd_title, artist, coding_history, original_date, originator_ref, originator, timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name, rating,	tape, scene, sync_point, take, track_title, composer, designer, publisher, folder, genre, keywords, copyright, recordist, manufacturer, notes, microphone, directory, is_cloudpack, is_split) select path, filename, description, length, bit_depth, channels, date_added, sample_rate, type, cd_title, artist, coding_history, original_date, originator_ref, originator, timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name, rating, tape, scene, sync_point, take, track_title, composer, designer, publisher, folder, genre, keywords, copyright, recordist, manufacturer, notes, microphone, directory, 1, -1 from CPDB.sound;";

        //Tables
        public static readonly string create_sound_query = "CREATE TABLE IF NOT EXISTS sound (id INTEGER PRIMARY KEY, path TEXT NOT NULL, filename TEXT NOT NULL, description TEXT NOT NULL, length REAL NOT NULL, bit_depth INTEGER NOT NULL, channels INTEGER NOT NULL, date_added DATE NOT NULL, sample_rate INTEGER NOT NULL, type TEXT, cd_title TEXT, artist TEXT, coding_history TEXT, original_date TEXT, originator_ref TEXT, originator TEXT, timecode INTEGER, subcategory TEXT, category TEXT, comments TEXT, episode TEXT, frame_rate TEXT, \"group\" TEXT, library TEXT, location TEXT, project_name TEXT, rating decimal(5,3) NOT NULL DEFAULT 3.00, tape TEXT, scene TEXT, sync_point INTEGER NOT NULL DEFAULT 0, take TEXT, track_title TEXT, composer TEXT, designer TEXT, publisher TEXT, folder TEXT NOT NULL, genre TEXT, keywords TEXT, copyright TEXT, recordist TEXT, manufacturer TEXT, notes TEXT, microphone TEXT,directory TEXT, origination_time TEXT,unique_id TEXT,bpm REAL,mood TEXT,short_id TEXT,cue_number INTEGER,style TEXT,markers TEXT,is_edited INTEGER NOT NULL DEFAULT 0,is_split INTEGER NOT NULL DEFAULT -1,is_cloudpack INTEGER NOT NULL DEFAULT 0,user1 TEXT,user2 TEXT,user3 TEXT,user4 TEXT,user5 TEXT,user6 TEXT,user7 TEXT,user8 TEXT,dummy TEXT NOT NULL DEFAULT 'a');";
        /// <summary>
        /// groups, imports and cloudpacks are parent tables, and the *_sound tables below link
        /// their ids to sound.id. isDimmed defaults to 1 for groups but to 0 for imports and
        /// cloudpacks, and imports.useDriveId defaults to 1.
        /// </summary>
        public static readonly string create_group_query = "CREATE TABLE IF NOT EXISTS groups (idGroup INTEGER PRIMARY KEY,GroupName TEXT,Color INTEGER, isDimmed INTEGER default 1)";
        public static readonly string create_import_query = "CREATE TABLE IF NOT EXISTS imports (idImport INTEGER PRIMARY KEY,DateAdded DATE,DateScanned DATE,ImportName TEXT,FolderPath TEXT,idGroup INTEGER, isDimmed INTEGER default 0, useDriveId int default 1);";
        public static readonly string create_cloudpack_query = "CREATE TABLE IF NOT EXISTS cloudpacks (idCloudPack INTEGER PRIMARY KEY,DateAdded DATE,PurchasedDate DATE,CPName TEXT,SKU TEXT,CompanyName TEXT,Desc TEXT,DownloadPath TEXT,Team TEXT,UserId INTEGER, idGroup INTEGER, isDimmed INTEGER default 0);";

        /// <summary>
        /// Link table from imports to sound. Nothing here enforces that idImport or idSound exist,
        /// so deletes must clear the links explicitly, as remove_cloudpack_query and
        /// ClearAllLocalRecords do.
        /// </summary>
        public static readonly string create_imports_sound_query = "CREATE TABLE IF NOT EXISTS imports_sound(id INTEGER NOT NULL PRIMARY KEY,idImport integer NOT NULL,idSound integer NOT NULL);";
        /// <summary>
        /// Link table from groups to sound, filled by insert_groupsound_query.
        /// </summary>
        public static readonly string create_groups_sound_query = "CREATE TABLE IF NOT EXISTS groups_sound(id INTEGER NOT NULL PRIMARY KEY,idGroup integer NOT NULL,idSound integer NOT NULL);";

        /// <summary>
        /// Links each sound to the group whose GroupName equals its [group] text. A sound whose
        /// group text matches no GroupName gets no row. groups_sound has no unique constraint on
        /// the pair, so running this twice adds duplicate links.
        /// </summary>
        public static readonly string insert_groupsound_query = "INSERT INTO groups_sound(idGroup, idSound) select gn.idGroup as idGroup, sn.id as id from sound as sn, groups as gn where sn.[group] <> \"\" and sn.[group] == gn.GroupName";

        /// <summary>
        /// Link table from cloudpacks to sound. ClearAllLocalRecords keeps every sound referenced
        /// here, and GetSKUFromId walks it to find a sound's SKU.
        /// </summary>
        public static readonly string create_cloudpacks_sound_query = "CREATE TABLE IF NOT EXISTS cloudpacks_sound(id INTEGER NOT NULL PRIMARY KEY,idCloudPack integer NOT NULL,idSound integer NOT NULL);";
        /// <summary>
        /// Stores idOriginal and idSound pairs. ClearAllLocalRecords empties this table completely.
        /// </summary>
        public static readonly string create_split_query = "CREATE TABLE IF NOT EXISTS split(id INTEGER NOT NULL PRIMARY KEY,idOriginal integer NOT NULL,idSound integer NOT NULL);";

        /// <summary>
        /// FTS5 external-content table over sound. content='sound' and content_rowid='id' mean
        /// v_sound keeps only the full-text index and reads column values back from sound, matching
        /// rowid to sound.id. The index does not update itself: it relies on insert_vsound_query
        /// for existing rows and on the three triggers for later changes. Its column names must
        /// match sound's exactly.
        /// </summary>
        public static readonly string create_v_sound_query = "CREATE VIRTUAL TABLE IF NOT EXISTS v_sound USING fts5(path, filename, description,length, bit_depth, channels,date_added, sample_rate, type,cd_title, artist,coding_history, original_date,originator_ref, originator, timecode,subcategory, category, comments, episode, frame_rate,[group], library, location,project_name, rating, tape,scene, sync_point, take,track_title, composer, designer,publisher, folder, genre, keywords,copyright, recordist, manufacturer,notes, microphone, directory,origination_time, unique_id,bpm, mood, short_id,cue_number, style, markers, is_edited, is_split, is_cloudpack, user1, user2, user3, user4, user5, user6, user7, user8, dummy,content= 'sound', content_rowid= 'id')";


        /// <summary>
        /// Removes imports whose ImportName starts with CloudPack- and whose FolderPath contains
        /// -000, together with their sounds and links. Order matters: sound rows are found through
        /// imports_sound, and imports_sound rows through imports, so deleting a parent first would
        /// leave its children unreachable. SQLite LIKE ignores ASCII case, so cloudpack-x also
        /// matches.
        /// </summary>
        public static readonly string remove_cloudpack_query =
            @"DELETE FROM sound WHERE id in (select idSound from imports_sound where idImport in (select idImport from imports where ImportName like(""CloudPack-%"") and FolderPath like(""%-000%""))); DELETE FROM imports_sound WHERE idImport in (select idImport from imports where ImportName like(""CloudPack-%"") and FolderPath like(""%-000%"")); DELETE FROM imports WHERE ImportName like(""CloudPack-%"") and FolderPath like(""%-000%"");";

        /// <summary>
        /// Bulk-loads v_sound from every sound row, using sound.id as the rowid. In SQLite the
        /// trailing nolock is just an alias for sound, not a locking hint. CreateDatabase and
        /// RebuildIndex run it right after creating v_sound and before creating the triggers.
        /// </summary>
        public static readonly string insert_vsound_query = @"INSERT OR IGNORE INTO v_sound(rowid,path,filename,description,length,bit_depth,channels,date_added,sample_rate,type,cd_title,artist,coding_history,original_date,originator_ref,originator,timecode,subcategory,category,comments,episode,frame_rate,[group],library,location,project_name,rating,tape,scene,sync_point,take,track_title,composer,designer,publisher,folder,genre,keywords,copyright,recordist,manufacturer,notes,microphone,directory,origination_time,unique_id,bpm,mood,short_id,cue_number,style,markers,is_edited,is_split, is_cloudpack, user1, user2, user3, user4, user5, user6, user7, user8, dummy) select id,path,filename,description,length,bit_depth,channels,date_added,sample_rate,type,cd_title,artist,coding_history,original_date,originator_ref,originator,timecode,subcategory,category,comments,episode,frame_rate,[group],library,location,project_name,rating,tape,scene,sync_point,take,track_title,composer,designer,publisher,folder,genre,keywords,copyright,recordist,manufacturer,notes,microphone,directory,origination_time,unique_id,bpm,mood,short_id,cue_number,style,markers,is_edited, is_split, is_cloudpack, user1, user2, user3, user4, user5, user6, user7, user8, dummy from sound nolock";

        /// <summary>
        /// After each insert into sound, indexes the new row in v_sound under rowid new.id, within
        /// the same statement as the insert.
        /// </summary>
        public static readonly string trigger_insert = "CREATE TRIGGER IF NOT EXISTS sound_insert AFTER INSERT ON sound BEGIN INSERT INTO v_sound(rowid,path,filename,description,length,bit_depth,channels,date_added,sample_rate,type,cd_title,artist,coding_history,original_date,originator_ref,originator,timecode,subcategory,category,comments,episode,frame_rate,[group],library,location,project_name,rating,tape,scene,sync_point,take,track_title,composer,designer,publisher,folder,genre,keywords,copyright,recordist,manufacturer,notes,microphone,directory,origination_time,unique_id,bpm,mood,short_id,cue_number,style,markers,is_edited,is_split,is_cloudpack,user1,user2,user3,user4,user5,user6,user7,user8, dummy) VALUES(new.id,new.path,new.filename,new.description,new.length,new.bit_depth,new.channels,new.date_added,new.sample_rate,new.type,new.cd_title, new.artist,new.coding_history,new.original_date,new.originator_ref,new.originator,new.timecode,new.subcategory,new.category,new.comments,new.episode,new.frame_rate,new.[group],new.library,new.location,new.project_name,new.rating,new.tape,new.scene,new.sync_point,new.take,new.track_title,new.composer,new.designer,new.publisher,new.folder,new.genre,new.keywords,new.copyright,new.recordist,new.manufacturer,new.notes,new.microphone,new.directory,new.origination_time,new.unique_id,new.bpm,new.mood,new.short_id,new.cue_number,new.style,new.markers,new.is_edited,new.is_split,new.is_cloudpack,new.user1,new.user2,new.user3,new.user4,new.user5,new.user6,new.user7,new.user8, new.dummy); END;";
        /// <summary>
        /// For an external-content FTS5 table, a row leaves the index through an insert of the
        /// special 'delete' command into the column named after the table. That insert carries the
        /// rowid and the exact old values, because those values are what locate the tokens to drop.
        /// </summary>
        public static readonly string trigger_delete = "CREATE TRIGGER IF NOT EXISTS sound_delete AFTER DELETE ON sound BEGIN INSERT INTO v_sound(v_sound,rowid,path,filename,description,length,bit_depth,channels,date_added,sample_rate,type,cd_title,artist,coding_history,original_date,originator_ref,originator,timecode,subcategory,category,comments,episode,frame_rate,[group],library,location,project_name,rating,tape,scene,sync_point,take,track_title,composer,designer,publisher,folder,genre,keywords,copyright,recordist,manufacturer,notes,microphone,directory,origination_time,unique_id,bpm,mood,short_id,cue_number,style,markers,is_edited,is_split,is_cloudpack,user1,user2,user3,user4,user5,user6,user7,user8, dummy) VALUES('delete',old.id,old.path,old.filename,old.description,old.length,old.bit_depth,old.channels,old.date_added,old.sample_rate,old.type,old.cd_title,old.artist,old.coding_history,old.original_date,old.originator_ref,old.originator,old.timecode,old.subcategory,old.category,old.comments,old.episode,old.frame_rate,old.[group],old.library,old.location,old.project_name,old.rating,old.tape,old.scene,old.sync_point,old.take,old.track_title,old.composer,old.designer,old.publisher,old.folder,old.genre,old.keywords,old.copyright,old.recordist,old.manufacturer,old.notes,old.microphone,old.directory,old.origination_time,old.unique_id,old.bpm,old.mood,old.short_id,old.cue_number,old.style,old.markers,old.is_edited,old.is_split,old.is_cloudpack,old.user1,old.user2,old.user3,old.user4,old.user5,old.user6,old.user7,old.user8, old.dummy); END;";
        /// <summary>
        /// An update is handled as an FTS5 'delete' of the old values followed by an insert of the
        /// new ones under the same id. The delete has to come first, or the old tokens would stay
        /// in the index.
        /// </summary>
        public static readonly string trigger_update = "CREATE TRIGGER IF NOT EXISTS sound_update AFTER UPDATE ON sound BEGIN INSERT INTO v_sound(v_sound,rowid,path,filename,description,length,bit_depth,channels,date_added,sample_rate,type,cd_title,artist,coding_history,original_date,originator_ref,originator,timecode,subcategory,category,comments,episode,frame_rate,[group],library,location,project_name,rating,tape,scene,sync_point,take,track_title,composer,designer,publisher,folder,genre,keywords,copyright,recordist,manufacturer,notes,microphone,directory,origination_time,unique_id,bpm,mood,short_id,cue_number,style,markers,is_edited,is_split,is_cloudpack,user1,user2,user3,user4,user5,user6,user7,user8, dummy) VALUES('delete',old.id,old.path,old.filename,old.description,old.length,old.bit_depth,old.channels,old.date_added,old.sample_rate,old.type,old.cd_title,old.artist,old.coding_history,old.original_date,old.originator_ref,old.originator,old.timecode,old.subcategory,old.category,old.comments,old.episode,old.frame_rate,old.[group],old.library,old.location,old.project_name,old.rating,old.tape,old.scene,old.sync_point,old.take,old.track_title,old.composer,old.designer,old.publisher,old.folder,old.genre,old.keywords,old.copyright,old.recordist,old.manufacturer,old.notes,old.microphone,old.directory,old.origination_time,old.unique_id,old.bpm,old.mood,old.short_id,old.cue_number,old.style,old.markers,old.is_edited,old.is_split,old.is_cloudpack,old.user1,old.user2,old.user3,old.user4,old.user5,old.user6,old.user7,old.user8, old.dummy); INSERT INTO v_sound(rowid,path,filename,description,length,bit_depth,channels,date_added,sample_rate,type,cd_title,artist,coding_history,original_date,originator_ref,originator,timecode,subcategory,category,comments,episode,frame_rate,[group],library,location,project_name,rating,tape,scene,sync_point,take,track_title,composer,designer,publisher,folder,genre,keywords,copyright,recordist,manufacturer,notes,microphone,directory,origination_time,unique_id,bpm,mood,short_id,cue_number,style,markers,is_edited,is_split,is_cloudpack,user1,user2,user3,user4,user5,user6,user7,user8,dummy) VALUES(new.id,new.path,new.filename,new.description,new.length,new.bit_depth,new.channels,new.date_added,new.sample_rate,new.type,new.cd_title, new.artist,new.coding_history,new.original_date,new.originator_ref,new.originator,new.timecode,new.subcategory,new.category,new.comments,new.episode,new.frame_rate,new.[group],new.library,new.location,new.project_name,new.rating,new.tape,new.scene,new.sync_point,new.take,new.track_title,new.composer,new.designer,new.publisher,new.folder,new.genre,new.keywords,new.copyright,new.recordist,new.manufacturer,new.notes,new.microphone,new.directory,new.origination_time,new.unique_id,new.bpm,new.mood,new.short_id,new.cue_number,new.style,new.markers,new.is_edited,new.is_split,new.is_cloudpack,new.user1,new.user2,new.user3,new.user4,new.user5,new.user6,new.user7,new.user8,new.dummy); END;";

        #endregion HELPER QUERIES

        /// <summary>
        /// CreateDatabase and its callers use this answer to choose between a plain file connection
        /// and a replicated one with sync waits.
        /// </summary>
        public static bool IsLocalDb(string path)
        {
            // Contains is case-sensitive and matches anywhere in the path. D:\Remote\lib.db and
            // D:\MyRemoteFiles\lib.db are both not local, while d:\remote\lib.db is local. A null
            // path throws NullReferenceException.
            if (path.Contains("Shared") || path.Contains ("Remote"))
                return false;
            return true;
        }
        /// <summary>
        /// Returns true when the database needs conversion. That is the case when its sound table
        /// still has a legacy column (hide_me, start or index), lacks any of is_cloudpack, markers
        /// or dummy, when imports lacks DateScanned, or when there is no cloudpacks table. Opening
        /// is read-only and is not wrapped in try, so a missing or unreadable file reaches the
        /// caller as an exception.
        /// </summary>
        public static bool IsOldDB(string dbPath)
        {
            bool bOld = false;
            bool cloudpackValid = false;
            bool markerValid = false;
            bool hasDummy = false;
            bool hasVsound = false;
            bool hasDateScanned = false;


            string sqlCmd = "PRAGMA table_info(sound)";

            // Although its result is stored in hasVsound below, this probe tests only for a table
            // named cloudpacks.
            string sqlVtableCmd = "SELECT name FROM sqlite_master WHERE type='table' AND name='cloudpacks';";

            string sqlImportCmd = "PRAGMA table_info(imports)";


            // Paths containing (S) are reported as current without the file being opened, so
            // callers never convert them.
            if (dbPath.Contains("(S)"))
                return false;
            // First Check Whether it's Old or New.
            SqliteConnectionStringBuilder connectionStringBuilder = new SqliteConnectionStringBuilder();
            connectionStringBuilder.DataSource = dbPath;
            connectionStringBuilder.Pooling = false;
            // ReadOnly stops the probe from creating an empty file when dbPath does not exist; the
            // open fails instead.
            connectionStringBuilder.Mode = SqliteOpenMode.ReadOnly;

            using (SqliteConnection conn = new SqliteConnection(connectionStringBuilder.ToString()))
            {
                conn.Open();
                using (SqliteCommand command = new SqliteCommand(sqlCmd))
                {
                    command.Connection = conn;
                    using (SqliteDataReader r = command.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            // check whether is Old (read columns of sound table)
                            string name = r.GetString(1);
                            if (name == "hide_me" || name == "start" || name == "index")  // old style
                            {
                                bOld = true;
                                break;
                            }
                            else if (name == "is_cloudpack")  // cloudpack valid
                            {
                                cloudpackValid = true;
                            }
                            else if (name  == "markers") // marker valid
                            {
                                markerValid = true;
                            }
                            else if (name == "dummy")
                            {
                                hasDummy = true;
                            }
                        }
                    }
                }
                // check whether it has datescanned column
                using (SqliteCommand command = new SqliteCommand(sqlImportCmd))
                {
                    command.Connection = conn;
                    using (SqliteDataReader rimp = command.ExecuteReader())
                    {
                        while (rimp.Read())
                        {
                            // The comparison is an exact string match, so a column spelled
                            // datescanned would not count even though SQLite names ignore case.
                            if (rimp.GetString(1) != "DateScanned")
                                continue;
                            hasDateScanned = true;
                            break;
                        }
                    }
                }
                // check whether it has cloudpacks table
                using (SqliteCommand command = new SqliteCommand(sqlVtableCmd))
                {
                    command.Connection = conn;
                    using (SqliteDataReader r = command.ExecuteReader())
                    {
                        // sqlite_master is filtered by name, so at most one row comes back, and
                        // its presence alone sets the flag.
                        while (r.Read())
                        {
                            // it has cloudpacks table
                            hasVsound = true;
                        }
                    }
                }
                conn.Close();
            }
            // Worked case: sound has is_cloudpack, markers and dummy and no legacy column, imports
            // has DateScanned, and a cloudpacks table exists, which gives false. Removing any one
            // of those, or adding hide_me, turns the result true.
            return (bOld || !cloudpackValid || !markerValid || !hasDummy || !hasVsound || !hasDateScanned);// isOld if oldStyle or invalid version
        }
        /// <summary>
        /// Builds newDB with the current schema through CreateDatabase, copies the old data across,
        /// strips the CloudPack- imports and fills v_sound. Returns false when CreateDatabase fails
        /// or a later step throws. In the second case newDB already exists holding whatever was
        /// written before the failure; oldDB itself is only read.
        /// </summary>
        public static bool ConvertOldDB(string oldDB, string newDB)
        {
            // CreateDatabase also installs the sound triggers, so the inserts from OldDB below
            // pass through sound_insert.
            if (DBUtils.CreateDatabase(newDB))
            {
                // Here start to convert it from oldDB to newDB
                try
                {
                    SqliteConnectionStringBuilder connectionStringBuilder = new SqliteConnectionStringBuilder();
                    connectionStringBuilder.DataSource = newDB;
                    connectionStringBuilder.Mode = SqliteOpenMode.ReadWriteCreate;
                    connectionStringBuilder.Pooling = false;
                    using (SqliteConnection conn = new SqliteConnection(connectionStringBuilder.ToString()))
                    {
                        conn.Open();

                        // The path is spliced into a quoted SQL literal, so each single quote is
                        // doubled. C:\a'b\old.db becomes C:\a''b\old.db, which SQLite reads back
                        // as the original path.
                        oldDB = oldDB.Replace("'", "''");
                        using (SqliteCommand cmd = new SqliteCommand("Attach Database '" + oldDB + "' As OldDB;", conn))
                        {
                            cmd.ExecuteNonQuery();
                        }

                        // Runs all four inserts of insert_newDB_from_oldDB in one command. Sound
                        // keeps its old ids, which the copied imports_sound rows still refer to.
                        using (SqliteCommand cmd = new SqliteCommand(insert_newDB_from_oldDB, conn))
                        {
                            cmd.ExecuteNonQuery();
                        }


                        // Detaching releases the old file before the cleanup and indexing that
                        // follow.
                        using (SqliteCommand cmd = new SqliteCommand("DETACH DATABASE OldDB;", conn))
                        {
                            cmd.ExecuteNonQuery();
                        }

                        // remove cloudpack samples not matters which os.
                        using (SqliteCommand cmd = new SqliteCommand(remove_cloudpack_query, conn))
                        {
                            // Each deleted sound row fires sound_delete, so the removed CloudPack-
                            // sounds also leave v_sound.
                            cmd.ExecuteNonQuery();
                        }

                        // Fills v_sound from every sound row that remains after the cleanup.
                        using (SqliteCommand cmd = new SqliteCommand(insert_vsound_query, conn))
                        {
                            cmd.ExecuteNonQuery();
                        }

                        conn.Close();
                        return true;
                    }
                }
                catch { }
            }
            return false;
        }
        /// <summary>
        /// Finds the SKU of the cloud pack linked to a sound through cloudpacks_sound.
        /// ExecuteScalar gives null when no pack matches, and that null is returned. A NULL SKU
        /// comes back as DBNull, the string cast throws, and the catch returns an empty string, as
        /// it does for any open or query failure. When a sound links to several packs, the first
        /// row SQLite returns wins.
        /// </summary>
        public static string GetSKUFromId(string dbPath, string id)
        {
            SqliteConnectionStringBuilder connectionStringBuilder = new SqliteConnectionStringBuilder
            {
                DataSource = dbPath,
                Pooling = false,
                Mode = SqliteOpenMode.ReadOnly
            };
            try
            {
                using (SqliteConnection conn = new SqliteConnection(connectionStringBuilder.ToString()))
                {
                    conn.Open();
                    using (SqliteCommand command = new SqliteCommand("SELECT SKU FROM cloudpacks WHERE idCloudPack IN (SELECT idCloudPack FROM cloudpacks_sound WHERE idSound=@id)", conn))
                    {
                        // The id is bound as text. The INTEGER affinity of idSound converts a
                        // numeric string such as 42 to a number for the comparison.
                        command.Parameters.AddWithValue("@id", id);
                        string strSKU = (string)command.ExecuteScalar();
                        conn.Close();
                        return strSKU;
                    }
                }
            }
            catch (Exception)
            {
            }
            return "";
        }
        /// <summary>
        /// Returns track_title for a sound id, with the same outcomes as GetSKUFromId: null when no
        /// row matches, and an empty string when the title is NULL or anything throws.
        /// </summary>
        public static string GetTrackTitleFromId(string dbPath, string id)
        {
            SqliteConnectionStringBuilder connectionStringBuilder = new SqliteConnectionStringBuilder
            {
                DataSource = dbPath,
                Pooling = false,
                Mode = SqliteOpenMode.ReadOnly
            };
            try
            {
                using (SqliteConnection conn = new SqliteConnection(connectionStringBuilder.ToString()))
                {
                    conn.Open();
                    using (SqliteCommand command = new SqliteCommand("SELECT track_title FROM sound WHERE id=@id", conn))
                    {
                        command.Parameters.AddWithValue("@id", id);
                        string track_title = (string)command.ExecuteScalar();
                        conn.Close();
                        return track_title;
                    }
                }
            }
            catch (Exception)
            {
            }
            return "";
        }
        /// <summary>
        /// Reads default_path from the first row SQLite returns from the Options table. The result
        /// is null when that table has no rows, and an empty string when the value is NULL or the
        /// table does not exist, because that query throws into the catch.
        /// </summary>
        public static string GetDefaultPathForLocalize(string dbPath)
        {
            SqliteConnectionStringBuilder connectionStringBuilder = new SqliteConnectionStringBuilder
            {
                DataSource=dbPath,
                Pooling=false,
                Mode= SqliteOpenMode.ReadOnly
            };
            try
            {
                using (SqliteConnection conn = new SqliteConnection(connectionStringBuilder.ToString()))
                {
                    conn.Open();
                    using (SqliteCommand command = new SqliteCommand("SELECT default_path FROM Options", conn))
                    {
                        string strSKU = (string)command.ExecuteScalar();
                        conn.Close();
                        return strSKU;
                    }
                }
            }
            catch (Exception)
            {
            }
            return "";
        }
        /// <summary>
        /// Creates or opens dbPath and, unless additionalParma is given, creates the tables,
        /// v_sound, its initial contents and the three triggers. The CREATE statements use IF NOT
        /// EXISTS, so a second run keeps existing tables and triggers. For non-local paths it waits
        /// until the database reports ready, and after the schema work it waits until replication
        /// reports both directions in sync. Returns true on completion and false if any step
        /// throws.
        /// </summary>
        public static bool CreateDatabase(string dbPath, string additionalParma ="")
        {
            SqliteConnectionStringBuilder connectionStringBuilder;
            string strServerDB = "";
            string strClientDB = "";
            SqliteConnection connTempDb = null;
            if (IsLocalDb(dbPath))
            {
                // Local paths open the file directly with ReadWriteCreate, creating it when
                // missing.
                connectionStringBuilder = new SqliteConnectionStringBuilder
                {
                    DataSource = dbPath,
                    Pooling = false,
                    Mode = SqliteOpenMode.ReadWriteCreate
                };
            }
            else
            {
                string folder = Path.GetDirectoryName(dbPath);
                // The temporary file has a fixed name in the target folder, which is why the
                // cleanup below rebuilds this exact path to delete it.
                string tempDb = Path.Combine(folder, "___temp.db__");

                // With no extra parameters two nodes are set up: a temporary primary bound to port
                // 1235, and the real database bound to 9090 and connecting to 1235. With
                // additionalParma, its text is appended right after the path in the file URI, so
                // the caller supplies the leading ?. In that case no temporary node is made and
                // the schema block below is skipped.
                if (additionalParma.Length == 0)
                {
                    SqliteConnectionStringBuilder cnStrBuilder1 = new SqliteConnectionStringBuilder();
                    cnStrBuilder1.DataSource = "file:" + tempDb + "?node=primary&total_primary_nodes=3&bind=tcp://0.0.0.0:1235";
                    cnStrBuilder1.Mode = SqliteOpenMode.ReadWriteCreate;
                    cnStrBuilder1.Pooling = false;
                    strServerDB = cnStrBuilder1.ToString();

                    SqliteConnectionStringBuilder cnStrBuilder = new SqliteConnectionStringBuilder();
                    cnStrBuilder.DataSource = "file:" + dbPath + "?node=primary&total_primary_nodes=3&bind=tcp://0.0.0.0:9090&connect=tcp://0.0.0.0:1235";
                    cnStrBuilder.Pooling = false;
                    cnStrBuilder.Mode = SqliteOpenMode.ReadWriteCreate;
                    connectionStringBuilder = cnStrBuilder;
                }
                else
                {
                    SqliteConnectionStringBuilder cnStrBuilder = new SqliteConnectionStringBuilder();
                    cnStrBuilder.DataSource = "file:" + dbPath+additionalParma;
                    cnStrBuilder.Pooling = false;
                    cnStrBuilder.Mode = SqliteOpenMode.ReadWriteCreate;
                    connectionStringBuilder = cnStrBuilder;
                }
                // Installs the replication-capable native provider for SQLitePCL and freezes it.
                // Later SetProvider calls in the process are then ignored, and every connection
                // opened afterwards, local ones included, goes through this provider.
                raw.SetProvider(new SQLite3Provider_LiteSync());
                raw.FreezeProvider(true);
            }
            strClientDB = connectionStringBuilder.ToString();
            try
            {

                using (SqliteConnection conn = new SqliteConnection(strClientDB))
                {
                    // Only the no-parameter replicated case fills strServerDB, so connTempDb
                    // exists only then. It is opened before conn so that the primary on port 1235
                    // is listening when conn connects to it.
                    if (strServerDB.Length > 0)
                    {
                        connTempDb = new SqliteConnection(strServerDB);
                        connTempDb.Open();
                    }

                    conn.Open();

                    var cmdStatus = new SqliteCommand("pragma sync_status");
                    cmdStatus.Connection = conn;

                    if (!DBUtils.IsLocalDb(dbPath))
                    {
                        // Polls with no delay until the status text contains "db_is_ready": true,
                        // then sleeps 300 ms. There is no timeout. A null status makes Contains
                        // throw, which the catch turns into false.
                        while (!(cmdStatus.ExecuteScalar() as string).Contains("\"db_is_ready\": true"))
                        {
                        }
                        Thread.Sleep(300);
                    }

                    // Schema creation runs only when additionalParma is empty. v_sound comes after
                    // sound, because sound is its content table. It is filled before the triggers
                    // exist, so the current rows are indexed by the bulk insert alone, and the
                    // triggers are created last.
                    if (additionalParma.Length == 0)
                    {
                        using (SqliteCommand cmd = new SqliteCommand(create_sound_query))
                        {
                            cmd.Connection = conn;
                            cmd.ExecuteNonQuery();
                        }

                        using (SqliteCommand cmd = new SqliteCommand(create_group_query))
                        {
                            cmd.Connection = conn;
                            cmd.ExecuteNonQuery();
                        }
                        using (SqliteCommand cmd = new SqliteCommand(create_import_query))
                        {
                            cmd.Connection = conn;
                            cmd.ExecuteNonQuery();
                        }
                        using (SqliteCommand cmd = new SqliteCommand(create_cloudpack_query))
                        {
                            cmd.Connection = conn;
                            cmd.ExecuteNonQuery();
                        }

                        using (SqliteCommand cmd = new SqliteCommand(create_imports_sound_query))
                        {
                            cmd.Connection = conn;
                            cmd.ExecuteNonQuery();
                        }

                        using (SqliteCommand cmd = new SqliteCommand(create_cloudpacks_sound_query))
                        {
                            cmd.Connection = conn;
                            cmd.ExecuteNonQuery();
                        }

                        using (SqliteCommand cmd = new SqliteCommand(create_v_sound_query))
                        {
                            cmd.Connection = conn;
                            cmd.ExecuteNonQuery();
                        }

                        using (SqliteCommand cmd = new SqliteCommand(insert_vsound_query))
                        {
                            cmd.Connection = conn;
                            cmd.ExecuteNonQuery();
                        }

                        using (SqliteCommand cmd = new SqliteCommand(trigger_insert))
                        {
                            cmd.Connection = conn;
                            cmd.ExecuteNonQuery();
                        }
                        using (SqliteCommand cmd = new SqliteCommand(trigger_update))
                        {
                            cmd.Connection = conn;
                            cmd.ExecuteNonQuery();
                        }
                        using (SqliteCommand cmd = new SqliteCommand(trigger_delete))
                        {
                            cmd.Connection = conn;
                            cmd.ExecuteNonQuery();
                        }
                    }
                    // Before closing, busy-polls until the status shows both sync_down_state and
                    // sync_up_state as in sync, then waits a further 600 ms.
                    if (!DBUtils.IsLocalDb(dbPath))
                    {
                        string result;
                        do
                        {
                            result = cmdStatus.ExecuteScalar() as string;
                        } while (!result.Contains("\"sync_down_state\": \"in sync\"") || !result.Contains("\"sync_up_state\": \"in sync\""));

                        Thread.Sleep(600);
                    }
                    conn.Close();
                    // Tears down the temporary primary: after it is closed, the file and its -shm,
                    // -rem and -loc side files are deleted. File.Delete does not throw for an
                    // absent main file, but a locked one throws into the catch, and the method
                    // returns false even though conn has finished its work.
                    if (connTempDb != null)
                    {
                        connTempDb.Close();
                        connTempDb = null;
                        string folder = Path.GetDirectoryName(dbPath);
                        string tempDb = Path.Combine(folder, "___temp.db__");
                        File.Delete(tempDb);
                        if (File.Exists(tempDb + "-shm"))
                            File.Delete(tempDb + "-shm");
                        if (File.Exists(tempDb + "-rem"))
                            File.Delete(tempDb + "-rem");
                        if (File.Exists(tempDb + "-loc"))
                            File.Delete(tempDb + "-loc");
                    }

                    return true;
                }

            }
            catch (Exception)
            {
                // Only the temporary connection is disposed here; conn is disposed by its using
                // block.
                connTempDb?.Dispose();
            }
            return false;
        }
        /// <summary>
        /// Runs CreateDatabase(dbPath) on a BackgroundWorker and returns true at once. The bool
        /// result is dropped, so completedAction runs after success and failure alike.
        /// RunWorkerCompleted is raised on the synchronization context captured by RunWorkerAsync,
        /// such as the UI thread when started from there.
        /// </summary>
        public static bool CreateDatabase(string dbPath, Action completedAction)
        {
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += (s, e) =>
            {
                CreateDatabase(dbPath);
            };
            bw.RunWorkerCompleted += (s, e) =>
            {
                completedAction();

            };
            bw.RunWorkerAsync();
            return true;
        }
        /// <summary>
        /// Removes every local import but keeps the rows tied to cloud packs. Sounds and group
        /// links not referenced by cloudpacks_sound are deleted, split, imports_sound and imports
        /// are emptied, and VACUUM shrinks the file. The work runs on a BackgroundWorker and errors
        /// are swallowed. completedAction is called either way, and the true result only means the
        /// worker started.
        /// </summary>
        public static bool ClearAllLocalRecords(string dbPath, Action completedAction)
        {
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += (s, e) =>
            {
                // Mode is ReadWrite without Create, so a missing dbPath fails to open; the catch
                // swallows that and completedAction still runs.
                string strConn = new SqliteConnectionStringBuilder()
                {
                    DataSource = dbPath,
                    Pooling = false,
                    Mode = SqliteOpenMode.ReadWrite
                }.ToString();
                try
                {
                    using (SqliteConnection conn = new SqliteConnection(strConn))
                    {
                        conn.Open();
                        // Each deleted sound row fires sound_delete, so v_sound loses the same
                        // rows. idSound is NOT NULL, so NOT IN acts as a plain exclusion. The
                        // deletes run without a transaction, so a failure midway keeps the earlier
                        // deletes.
                        using (SqliteCommand command = new SqliteCommand("Delete From sound Where id Not In (Select idSound From cloudpacks_sound)"))
                        {
                            command.Connection = conn;
                            command.ExecuteNonQuery();
                        }
                        using (SqliteCommand command = new SqliteCommand("Delete From groups_sound Where idSound Not In (Select idSound From cloudpacks_sound)"))
                        {
                            command.Connection = conn;
                            command.ExecuteNonQuery();
                        }
                        using (SqliteCommand command = new SqliteCommand("Delete From split"))
                        {
                            command.Connection = conn;
                            command.ExecuteNonQuery();
                        }
                        using (SqliteCommand command = new SqliteCommand("Delete From imports_sound"))
                        {
                            command.Connection = conn;
                            command.ExecuteNonQuery();
                        }
                        using (SqliteCommand command = new SqliteCommand("Delete From imports"))
                        {
                            command.Connection = conn;
                            command.ExecuteNonQuery();
                        }

                        // VACUUM rewrites the file to release freed pages. SQLite refuses it
                        // inside a transaction, and none is open here because each delete above
                        // committed on its own.
                        using (SqliteCommand command = conn.CreateCommand())
                        {
                            command.CommandText = "VACUUM;";
                            command.ExecuteNonQuery();
                        }
                        conn.Close();
                    }
                }
                catch (Exception) { }

            };
            bw.RunWorkerCompleted += (s, e) =>
            {
                completedAction();
            };
            bw.RunWorkerAsync();
            return true;
        }
        /// <summary>
        /// Rebuilds the full-text index on a BackgroundWorker: it drops v_sound, creates it again,
        /// refills it from sound, then runs the trigger statements. The triggers are not dropped.
        /// They refer to v_sound only by name, so they act on the new table, and because of IF NOT
        /// EXISTS those last three steps change nothing when the triggers are already present.
        /// Errors are swallowed and completedAction always runs.
        /// </summary>
        public static bool RebuildIndex(string dbPath, Action completedAction)
        {
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += (s, e) =>
            {
                string strConn = new SqliteConnectionStringBuilder()
                {
                    DataSource = dbPath,
                    Pooling = false,
                    Mode = SqliteOpenMode.ReadWrite
                }.ToString();
                try
                {

                    using (SqliteConnection conn = new SqliteConnection(strConn))
                    {
                        conn.Open();
                        using (SqliteCommand command = new SqliteCommand("DROP TABLE IF EXISTS v_sound"))
                        {
                            command.Connection = conn;
                            command.ExecuteNonQuery();
                        }

                        using (SqliteCommand command = new SqliteCommand(create_v_sound_query))
                        {
                            command.Connection = conn;
                            command.ExecuteNonQuery();
                        }

                        using (SqliteCommand command = new SqliteCommand(insert_vsound_query))
                        {
                            command.Connection = conn;
                            command.ExecuteNonQuery();
                        }

                        using (SqliteCommand command = new SqliteCommand(trigger_insert))
                        {
                            command.Connection = conn;
                            command.ExecuteNonQuery();
                        }
                        using (SqliteCommand command = new SqliteCommand(trigger_update))
                        {
                            command.Connection = conn;
                            command.ExecuteNonQuery();
                        }
                        using (SqliteCommand command = new SqliteCommand(trigger_delete))
                        {
                            command.Connection = conn;
                            command.ExecuteNonQuery();
                        }
                        conn.Close();

                    }
                }
                catch (Exception) { }

            };
            bw.RunWorkerCompleted += (s, e) =>
            {
                completedAction();
            };
            bw.RunWorkerAsync();
            return true;
        }
        /// <summary>
        /// Runs the sqlite3 executable from the Engine folder under the app base directory with
        /// .recover on dbPath, and hands completedAction to ProcessCmd.ExecuteCommandAsync. When
        /// that file is absent, nothing runs and completedAction is never called, yet the method
        /// still returns true.
        /// </summary>
        public static bool RepairDatabase(string dbPath, Action<string> completedAction)
        {
            string sqlite3Path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Engine", "sqlite3");

            if (File.Exists(sqlite3Path))
            {
                // dbPath is wrapped in double quotes so a path with spaces stays one argument, and
                // .exit after .recover ends the shell once recovery has run.
                ProcessCmd.ExecuteCommandAsync($"{sqlite3Path} \"{dbPath}\" -cmd \".recover\" \".exit\"", completedAction);
            }

            return true;
        }
        /// <summary>
        /// Uses the same launcher as RepairDatabase, but with the shell's .backup command to write
        /// a copy of dbPath to backupPath. backupPath is quoted with single quotes inside the
        /// double-quoted -cmd argument.
        /// </summary>
        public static bool BackupDatabase(string dbPath, string backupPath, Action<string> completedAction)
        {
            string sqlite3Path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Engine", "sqlite3");
            if (File.Exists(sqlite3Path))
            {
                ProcessCmd.ExecuteCommandAsync($"{sqlite3Path} \"{dbPath}\" -cmd \".backup '{backupPath}'\" \".exit\"", completedAction);
            }
            return true;
        }

        /// <summary>
        /// Zips the given files into backupFolder, or into Utils.GetBackupDatabaseFolder() when
        /// backupFolder is null or empty. The archive is named month.day.hour.zip from local time,
        /// so two runs in the same hour of the same day target the same name. Errors from
        /// CreateZipFile are swallowed, and the result is always true.
        /// </summary>
        public static bool BackupDatabase(string[] files, string backupFolder="")
        {
            Utils.GetAppDatabasePath();
            if (backupFolder == null || backupFolder.Length == 0)
            {
                backupFolder = Utils.GetBackupDatabaseFolder();
            }
            string strFileName = DateTime.Now.ToString("MM.dd.HH")+".zip";
            string destFile = Path.Combine(backupFolder, strFileName);
            try
            {
                Utils.CreateZipFile(files, destFile);
            }
            catch
            {

            }
            return true;
        }
        /// <summary>
        /// Single-file form: the archive name is the file name without its extension, plus a dash
        /// and month.day.hour. library.db backed up during the 09 hour becomes
        /// library-month.day.09.zip. As with the array form, errors are swallowed and the result is
        /// true.
        /// </summary>
        public static bool BackupDatabase(string file, string backupFolder="")
        {
            Utils.GetAppDatabasePath();
            if (backupFolder == null || backupFolder.Length == 0)
            {
                backupFolder = Utils.GetBackupDatabaseFolder();
            }
            string strFileName = Path.GetFileNameWithoutExtension(file) + "-" + DateTime.Now.ToString("MM.dd.HH") + ".zip";
            string destFile = Path.Combine(backupFolder, strFileName);
            try
            {
                    Utils.CreateZipFile(new string[] { file }, destFile);
            }
            catch
            {

            }
            return true;
        }
        /// <summary>
        /// Zips the whole folder returned by Utils.GetAppDatabasePath into
        /// ALL_month.day.hour.year.zip, with a two-digit year. Unlike the other backups it returns
        /// false on failure. ZipFile.CreateFromDirectory throws when the archive already exists, so
        /// a second run within the same hour returns false.
        /// </summary>
        public static bool BackupDatabase(string backupFolder="")
        {
            string dbBase = Utils.GetAppDatabasePath();
            if (backupFolder == null || backupFolder.Length == 0)
            {
                backupFolder = Utils.GetBackupDatabaseFolder();
            }
            string strFileName = "ALL_" + DateTime.Now.ToString("MM.dd.HH.yy") + ".zip";
            string destFile = Path.Combine(backupFolder, strFileName);
            try
            {
                    ZipFile.CreateFromDirectory(dbBase, destFile);
            }
            catch
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Starts the same sqlite3 shell to list the tables and indexes of dbPath, with the same
        /// callback handling and always-true result as RepairDatabase.
        /// </summary>
        public static bool ShowTableInfo(string dbPath, Action<string> completedAction)
        {
            string sqlite3Path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Engine", "sqlite3");

            if (File.Exists(sqlite3Path))
            {
                ProcessCmd.ExecuteCommandAsync($"{sqlite3Path} \"{dbPath}\" -cmd \".tables\" \".indexes\" \".exit\"", completedAction);
            }
            return true;
        }

        /// <summary>
        /// Rewrites every sound row so that path and folder are encrypted with password, after
        /// remapping through Utils.ReMappingPath whenever that yields a non-empty value, and moves
        /// .wav names to .flac. Values that Encryption.IsEncrypt already recognises keep their
        /// stored text, although the UPDATE still runs for every row. Returns true after the commit
        /// and false on any exception.
        /// </summary>
        public static async Task<bool> EncryptDatabaseWithServer(string dbPath, string serverName, string password, string sku, bool isFree)
        {
            // Mode is ReadWrite, so dbPath must already exist.
            string strConn = new SqliteConnectionStringBuilder()
            {
                DataSource=dbPath,
                Pooling = false,
                Mode = SqliteOpenMode.ReadWrite
            }.ToString();
            try
            {
               using (SqliteConnection conn= new SqliteConnection(strConn))
                {
                    conn.Open();
                    using (SqliteCommand allSamplePathCommand = new SqliteCommand("select id, filename, path, folder from sound"))
                    {
                        allSamplePathCommand.Connection = conn;
                        // SequentialAccess requires columns to be read in ordinal order, which is
                        // why id, filename, path and folder are taken from 0 to 3 in turn. path
                        // and folder use ReadLineAsync, so only their text up to the first line
                        // break is kept.
                        SqliteDataReader reader = await allSamplePathCommand.ExecuteReaderAsync(CommandBehavior.SequentialAccess);
                        SqliteTransaction transaction = conn.BeginTransaction();
                        int count = 0;
                        while (reader.Read())
                        {
                            string id = await reader.GetTextReader(0).ReadToEndAsync();
                            string filename = await reader.GetTextReader(1).ReadToEndAsync();
                            string path = await reader.GetTextReader(2).ReadLineAsync();
                            string folder = await reader.GetTextReader(3).ReadLineAsync();
                            // The remapped path wins; the stored path is used only when
                            // ReMappingPath returns an empty string. Replace changes every .wav
                            // substring and is case-sensitive, so /lib/door.wav becomes
                            // /lib/door.flac while /lib/door.WAV is unchanged.
                            if (!Encryption.IsEncrypt(path))
                            {
                                string newPath = Utils.ReMappingPath(serverName, path, sku, isFree);
                                if (newPath.Length == 0)
                                {
                                    path = path.Replace(".wav", ".flac");
                                    path = Encryption.Encrypt(path, password, true);
                                }
                                else
                                {
                                    newPath = newPath.Replace(".wav", ".flac");
                                    path = Encryption.Encrypt(newPath, password, true);
                                }
                            }

                            // folder gets the same remap-or-keep choice as path, but no extension
                            // change before encryption.
                            if (!Encryption.IsEncrypt(folder))
                            {
                                string newPath = Utils.ReMappingPath(serverName, folder, sku, isFree);
                                if (newPath.Length == 0)
                                {
                                    folder = Encryption.Encrypt(folder, password, true);
                                }
                                else
                                {
                                    folder = Encryption.Encrypt(newPath, password, true);
                                }
                            }
                            // The filename extension is compared case-insensitively. Boom.WAV
                            // becomes Boom.flac and the row's type is set to FLAC, while Boom.aif
                            // keeps its name and type.
                            bool isWav = Path.GetExtension(filename).ToLower() == ".wav";
                            if (isWav)
                                filename = Path.ChangeExtension(filename, ".flac");
                            // In SQLite a double-quoted word that names no column is read as a
                            // string literal, so "FLAC" stores the text FLAC.
                            string strUpdate = isWav ? "UPDATE sound SET path=@path, folder=@folder, filename=@filename, type=\"FLAC\" WHERE id=@id" : "UPDATE sound SET path=@path, folder=@folder, filename=@filename WHERE id=@id";
                            using (SqliteCommand updateCommand = conn.CreateCommand())
                            {
                                updateCommand.CommandText = strUpdate;
                                // Null values are bound as empty strings.
                                updateCommand.Parameters.AddWithValue("@path", path ?? "");
                                updateCommand.Parameters.AddWithValue("@folder", folder ?? "");
                                updateCommand.Parameters.AddWithValue("@filename", filename ?? "");
                                updateCommand.Parameters.AddWithValue("@id", id ?? "");
                                await updateCommand.ExecuteNonQueryAsync();
                                count++;
                            }
                        }
                        transaction.Commit();
                    }
                    conn.Close();
                }
                return true;
            }
            catch (Exception)
            { }
            return false;
        }
        /// <summary>
        /// Variant of EncryptDatabaseWithServer that builds remapped paths itself from the server
        /// URL derived from serverName, instead of calling ReMappingPath. It also sets type to FLAC
        /// on every row, whether or not the file was a .wav. Result and error handling match the
        /// other method.
        /// </summary>
        public static async Task<bool> EncryptDatabaseWithServerForBBC(string dbPath, string serverName, string password)
        {
            string bbcUrl = Utils.GetServerUrlForBBC(serverName);
            string strConn = new SqliteConnectionStringBuilder()
            {
                DataSource = dbPath,
                Pooling = false,
                Mode = SqliteOpenMode.ReadWrite
            }.ToString();
            try
            {
                using (SqliteConnection conn = new SqliteConnection(strConn))
                {
                    conn.Open();

                    using (SqliteCommand allSamplePathCommand = new SqliteCommand("select id, filename, path, folder from sound"))
                    {
                        allSamplePathCommand.Connection = conn;

                        SqliteDataReader reader = await allSamplePathCommand.ExecuteReaderAsync(CommandBehavior.SequentialAccess);
                        SqliteTransaction transaction = conn.BeginTransaction();
                        int count = 0;
                        while (reader.Read())
                        {
                            string id = await reader.GetTextReader(0).ReadToEndAsync();
                            string filename = await reader.GetTextReader(1).ReadToEndAsync();
                            string path = await reader.GetTextReader(2).ReadLineAsync();
                            string folder = await reader.GetTextReader(3).ReadLineAsync();
                            if (!Encryption.IsEncrypt(path))
                            {
                                string newPath = "";
                                // The remap keys on the first sfx/ segment, or failing that nhu/,
                                // searched case-insensitively, and the tail from that point keeps
                                // its original case. /mnt/lib/SFX/doors/d1.wav gives the server
                                // URL plus /SFX/doors/d1.flac. With neither marker, the stored
                                // path has a .wav extension changed to .flac and is then
                                // encrypted.
                                int nPos = path.ToLower().IndexOf("sfx/");
                                if (nPos < 0)
                                    nPos = path.ToLower().IndexOf("nhu/");

                                if (nPos >= 0)
                                {
                                    string subPath = path.Substring(nPos);
                                    newPath = bbcUrl + "/" + subPath;
                                    if (Path.GetExtension(newPath).ToLower() == ".wav")
                                        newPath = Path.ChangeExtension(newPath, ".flac");
                                }
                                if (newPath == string.Empty)
                                {
                                    if (Path.GetExtension(path).ToLower() == ".wav")
                                        path = Path.ChangeExtension(path, ".flac");
                                    path = Encryption.Encrypt(path, password, true);
                                }
                                else
                                {
                                    path = Encryption.Encrypt(newPath, password, true);
                                }
                            }

                            if (!Encryption.IsEncrypt(folder))
                            {
                                string newPath = "";
                                // Folders match the backslash forms sfx\ and nhu\. Every backslash
                                // in the joined result, URL included, then becomes a forward
                                // slash, so D:\Lib\NHU\birds gives the server URL plus /NHU/birds.
                                int nPos = folder.ToLower().IndexOf("sfx\\");
                                if (nPos < 0)
                                    nPos = folder.ToLower().IndexOf("nhu\\");

                                if (nPos >= 0)
                                {
                                    string subPath = folder.Substring(nPos);
                                    newPath = bbcUrl + "\\" + subPath;
                                    newPath = newPath.Replace("\\", "/");
                                }
                                if (newPath == string.Empty)
                                {
                                    folder = Encryption.Encrypt(folder, password, true);
                                }
                                else
                                {
                                    folder = Encryption.Encrypt(newPath, password, true);
                                }
                            }
                            if (Path.GetExtension(filename).ToLower() == ".wav")
                            {
                                filename = Path.ChangeExtension(filename, ".flac");
                            }
                            // This update always sets type to FLAC, including for rows whose
                            // filename was not a .wav.
                            string strUpdate = "UPDATE sound SET path=@path, folder=@folder, filename=@filename, type=\"FLAC\" WHERE id=@id";
                            using (SqliteCommand updateCommand = conn.CreateCommand())
                            {
                                updateCommand.CommandText = strUpdate;
                                updateCommand.Parameters.AddWithValue("@path", path ?? "");
                                updateCommand.Parameters.AddWithValue("@folder", folder ?? "");
                                updateCommand.Parameters.AddWithValue("@filename", filename ?? "");
                                updateCommand.Parameters.AddWithValue("@id", id ?? "");
                                await updateCommand.ExecuteNonQueryAsync();
                                count++;
                            }
                        }

                        transaction.Commit();
                    }
                    conn.Close();
                }

                return true;
            }
            catch (Exception)
            { }
            return false;
        }
        /// <summary>
        /// Re-keys the encrypted path and folder of each sound row in a cloud-pack database for the
        /// current server. Each encrypted value is decrypted and passed through
        /// Utils.ReMappingPath, and it is re-encrypted under userId only when the remapped text is
        /// non-empty and different. Plain values are left alone. Because the method is async void,
        /// the caller cannot await it and no exception reaches the caller; all are swallowed here.
        /// </summary>
        public static async void UpdateCPPath(string cpDBPath, string serverName, string userId, string sku)
        {
            try
            {
                // Mode is left unset, so the builder default ReadWriteCreate applies. A missing
                // cpDBPath is created empty, and the select on sound then throws into the catch.
                string strConn = new SqliteConnectionStringBuilder()
                {
                    DataSource = cpDBPath,
                    Pooling = false
                }.ToString();
                using (SqliteConnection conn = new SqliteConnection(strConn))
                {
                    conn.Open();

                    using (SqliteCommand allSamplePathCommand = new SqliteCommand("select id, filename, path, folder from sound"))
                    {
                        allSamplePathCommand.Connection = conn;
                        SqliteDataReader reader = await allSamplePathCommand.ExecuteReaderAsync(CommandBehavior.SequentialAccess);


                        SqliteTransaction transaction = conn.BeginTransaction();
                        // This case-insensitive sku test and the -000 test below are passed to
                        // ReMappingPath as its two flags.
                        bool isBBC = sku.ToLower().Contains("bbc-");
                        int count = 0;
                        bool isDiff = false;

                        while (reader.Read())
                        {
                            // isDiff is reset for each row and set when either path or folder
                            // changes, so only rows whose location actually moves are written.
                            isDiff = false;
                            string id = await reader.GetTextReader(0).ReadToEndAsync();
                            string filename = await reader.GetTextReader(1).ReadToEndAsync();
                            string path = await reader.GetTextReader(2).ReadLineAsync();
                            string folder = await reader.GetTextReader(3).ReadLineAsync();
                            if (Encryption.IsEncrypt(path))
                            {
                                // For skus ending in -000, the free-pack key is tried first and
                                // userId is the fallback when that yields an empty string. Every
                                // other sku decrypts with userId alone.
                                if (sku.EndsWith("-000"))
                                {
                                    // A path rewritten here before (or encrypted by the download) is
                                    // stored under userId, which the free-pack key does not open ("").
                                    string freePath = Encryption.Decrypt(path, "<FREE_PACK_PASSWORD>");
                                    path = freePath.Length > 0 ? freePath : Encryption.Decrypt(path, userId);
                                }
                                else
                                {
                                    path = Encryption.Decrypt(path, userId);
                                }
                                // A changed path has each case-sensitive .wav occurrence swapped
                                // for .flac, and it is always re-encrypted under userId, even when
                                // it was read with the free-pack key.
                                string newPath = Utils.ReMappingPath(serverName, path, sku, sku.Contains("-000"), isBBC);
                                if (newPath.Length > 0 && path != newPath)
                                {
                                    newPath = newPath.Replace(".wav", ".flac");
                                    path = Encryption.Encrypt(newPath, userId,true);
                                    isDiff = true;
                                }
                            }

                            if (Encryption.IsEncrypt(folder))
                            {
                                if (sku.EndsWith("-000"))
                                {
                                    string freeFolder = Encryption.Decrypt(folder, "<FREE_PACK_PASSWORD>");
                                    folder = freeFolder.Length > 0 ? freeFolder : Encryption.Decrypt(folder, userId);
                                }
                                else
                                {
                                    folder = Encryption.Decrypt(folder, userId);
                                }
                                // folder follows the same remap-and-re-encrypt rule as path,
                                // without the extension change.
                                string newPath = Utils.ReMappingPath(serverName, folder, sku, sku.Contains("-000"), isBBC);
                                if (newPath.Length > 0 && folder != newPath)
                                {
                                    folder = Encryption.Encrypt(newPath, userId,true);
                                    isDiff = true;
                                }

                            }
                            // Only changed rows are updated, each gets type FLAC, and filename is
                            // written back as it was read.
                            if (isDiff)
                            {
                                string strUpdate = "UPDATE sound SET path=@path, folder=@folder, filename=@filename, type=\"FLAC\" WHERE id=@id";
                                using (SqliteCommand updateCommand = conn.CreateCommand())
                                {
                                    updateCommand.CommandText = strUpdate;
                                    updateCommand.Parameters.AddWithValue("@path", path ?? "");
                                    updateCommand.Parameters.AddWithValue("@folder", folder ?? "");
                                    updateCommand.Parameters.AddWithValue("@filename", filename ?? "");
                                    updateCommand.Parameters.AddWithValue("@id", id ?? "");
                                    await updateCommand.ExecuteNonQueryAsync();
                                }
                            }
                            count++;
                        }
                        transaction.Commit();
                    }

                    conn.Close();
                }
            }
            catch
            { }
        }
        public static void RefreshUCSMetadata(string dbPath)
        {
        }
    }
}
