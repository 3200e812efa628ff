/*
 * Keeps SQLite sound catalogues: it builds the schema with an FTS5 full-text index that triggers
 * keep in step with the sound table, spots catalogues in an older layout and copies them into a
 * fresh one, and answers single-value lookups. It also clears, vacuums, repairs, backs up and
 * lists catalogues, and rewrites or encrypts the stored file paths for server use. Every method
 * opens its own connection with pooling off and closes it before returning, so no state is shared
 * between calls. Long jobs run on a BackgroundWorker or through ProcessCmd callbacks and report
 * through a completedAction. A caller that finds an old file with IsOldDB then calls ConvertOldDB,
 * which first runs CreateDatabase on the target.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Data.Common;
using System.IO;
using System.Threading.Tasks;

using Microsoft.Data.Sqlite;
using elvezo.Helper;
using MathNet.Symbolics;
using System.Text.Json.Serialization;
using Microsoft.Extensions.DependencyInjection;
using elvezo.Model;


namespace elvezo.Database;

/// <summary>
/// Stateless helpers: every member takes the catalogue path as an argument, and the SQL text lives
/// in the public readonly string fields further down.
/// </summary>
public static class DBUtils
{

    /// <summary>
    /// Treats a path as local unless it contains "Shared" or "Remote". The test is an ordinal,
    /// case-sensitive substring match, so "C:\shared\lib.db" still counts as local.
    /// </summary>
    public static bool IsLocalDb(string path) {
        if (path.Contains("Shared") || path.Contains("Remote")) {
            return false;
        }
        return true;
    }

	/// <summary>
	/// Returns true when the catalogue at dbPath needs converting. That is the case if the sound
	/// table has a hide_me, start or index column, or if any of these is missing: the is_cloudpack,
	/// markers or dummy columns of sound, DateScanned in imports, or the cloudpacks table. A file
	/// with all of these and none of the first three gives false. There is no try/catch, so a
	/// failure to open or query the file reaches the caller.
	/// </summary>
	public static bool IsOldDB(string dbPath) {
		// Each flag records one sign of the layout; only the final expression at the return
		// combines them.
		bool hideme = false;
		bool isCloudpack = false;
		bool dateImported = false;
		bool markers = false;
		bool dummy = false;
		bool cloudpacks_table_exist = false;

		string query = "PRAGMA table_info(sound)";
		string query_cloudpacks = "SELECT name FROM sqlite_master WHERE type='table' AND name='cloudpacks';";
		string query_import = "PRAGMA table_info(imports)";

		// A path containing "(S)" is reported as current without the file being opened at all.
		if (dbPath.Contains("(S)")) {
			return false;
		}

		// ReadOnly mode does not create a missing file, so opening a path that does not exist
		// throws. With pooling off, Close releases the file handle at once.
		SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder() {
			DataSource = dbPath,
			Pooling = false,
			Mode = SqliteOpenMode.ReadOnly
		};

		using (SqliteConnection conn = new(builder.ToString())) {
			conn.Open();
			using (SqliteCommand cmd = new(query)) {
				cmd.Connection = conn;
				using (SqliteDataReader dr = cmd.ExecuteReader()) {
					while (dr.Read()) {
						string columnName = dr.GetString(1);
						// Any one of these legacy columns already makes the result true, so the
						// loop stops. The later column flags stay unread, which cannot change the
						// outcome.
						if (columnName == "hide_me" || columnName == "start" || columnName == "index") {
							hideme = true;
							break;
						}
						if (columnName == "is_cloudpack") {
							isCloudpack = true;
						} else if (columnName == "markers") { 
							markers = true;
						} else if (columnName == "dummy") {
							dummy = true;
						}
					}
				}
			}
			// Looks for DateScanned in imports. The import copy in ConvertOldDB fills that column
			// from DateAdded.
			using (SqliteCommand cmd = new(query_import)) {
				cmd.Connection = conn;
				using (SqliteDataReader dr = cmd.ExecuteReader()) {
					while (dr.Read()) {
						string columnName = dr.GetString(1);
						if (columnName == "DateScanned") {
							dateImported = true;
							break;
						}
					}
				}
			}
			// The sqlite_master query returns a row only when the table exists, so any row read
			// sets the flag.
			using (SqliteCommand cmd = new(query_cloudpacks)) {
				cmd.Connection = conn;
				using (SqliteDataReader dr = cmd.ExecuteReader()) {
					while (dr.Read()) {
						cloudpacks_table_exist = true;
					}
				}
			}
            conn.Close();

			// Worked case: a file that has every new column but no cloudpacks table gives false ||
			// (false || false || false || true || false), which is true.
			return hideme || (!isCloudpack || !markers || !dummy || !cloudpacks_table_exist || !dateImported);
		}
	}

    /// <summary>
    /// Adds a scalar SQL function IsSplitFile(filename, channels) to this one connection. SQLite
    /// functions are scoped to a connection, so it must be registered on the same connection,
    /// before any statement that calls it. Marking it non-deterministic tells SQLite not to assume
    /// that equal inputs give equal results.
    /// </summary>
    static void RegisterIsSplitFileFunction(SqliteConnection conn)
    {
        conn.CreateFunction("IsSplitFile",
           (string filename, int channels) =>
            {
                //define
                //split 	 1,	0
                //mss		 1,	1
                //binaural	 1, 2
                //loop		 1, 3
                //none		-1
                try {
                    // Names shorter than 8 characters cannot hold the suffix window, so they are
                    // classed as unsupported (-1) before any slicing.
                    if (string.IsNullOrEmpty(filename) || filename.Length < 8) {
                        return -1;
                    }

                    // The slices below work on spans over the filename, so no substrings are
                    // allocated per row.
                    ReadOnlySpan<char> span = filename.AsSpan();

                    // Get last 8 chars
                    ReadOnlySpan<char> last8 = span.Slice(filename.Length - 8, 8);
                    // Holds the last three characters of the window. The checks below do not read
                    // it.
                    ReadOnlySpan<char> last6 = last8[(last8.Length - 3)..];

                    // Get first characters of the last 8, without the last 3
                    ReadOnlySpan<char> extensionPart = last8[..(last8.Length - 3)];

                    // The checks run in a fixed order and the first match wins. SplitExts0 is
                    // matched only in the first five characters of the window, while the later
                    // lists are matched in all eight. Example: for "kick.wav" the window is
                    // "kick.wav" and the first-five part is "kick.".
                    foreach(string ext in GeneralDataService.SplitExts0)
                    {
                        // Matching is a substring test anywhere in the slice, not an anchored
                        // suffix test, and it ignores case.
                        if (extensionPart.Contains(ext.AsSpan(), StringComparison.OrdinalIgnoreCase)) {
							return 0;
                        }
                    }

                    for (int i = 0; i < GeneralDataService.SplitExts1.Length; i++) {
                        string ext = GeneralDataService.SplitExts1[i];
						if (last8.Contains(ext.AsSpan(), StringComparison.OrdinalIgnoreCase)) {
							return 1;
                        }
					}
				
                    // Unlike the other lists, SplitExts2 is compared with
                    // StringComparison.Ordinal, so a match here is case-sensitive.
                    foreach (string ext in GeneralDataService.SplitExts2) {
                        if (last8.Contains(ext.AsSpan(), StringComparison.Ordinal)) {
                            return 2;
						}
                    }
                    foreach (string ext in GeneralDataService.SplitExts3) {
                        if (last8.Contains(ext.AsSpan(), StringComparison.OrdinalIgnoreCase)) {
                            return 3;
                        }
                    }
                }
                catch {
                }
                // Reached when no list matches, or when the catch above swallows an exception.
                // Either way the SQL caller sees -1, which fails the ">= 0" test in ConvertOldDB.
                return -1;  // Format not supported
            }, isDeterministic: false);
    }
	/// <summary>
	/// Builds newDB from the catalogue at oldDB in this order: schema, bulk copy, split marking,
	/// removal of free cloud-pack imports, FTS fill, then indexes. Returns true only if every step
	/// succeeds. Any exception is swallowed and gives false, and steps already committed stay in
	/// newDB. newDB is expected to be fresh: an id already present, or one of the indexes already
	/// existing, makes a statement throw.
	/// </summary>
	public static bool ConvertOldDB(string oldDB, string newDB)
    {
        // CreateDatabase makes the tables, the v_sound index and the sound triggers first. The
        // rows copied below therefore fire sound_insert, and the later UPDATE and DELETE on sound
        // fire their triggers.
        if (CreateDatabase(newDB))
        {
            try
            {

                // ReadWriteCreate, because CreateDatabase may not have produced a file if it
                // failed. In that case the method has already returned false at the outer if.
                SqliteConnectionStringBuilder builder = new()
                {
                    DataSource = newDB,
                    Mode = SqliteOpenMode.ReadWriteCreate,
                    Pooling = false
                };

                using (SqliteConnection conn = new(builder.ToString()))
                {
                    conn.Open();
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        // Trades crash safety for speed during the bulk copy. A crash
                        // mid-conversion can leave newDB damaged, but the source file is only
                        // read.
                        cmd.CommandText =
                        @"
							PRAGMA synchronous = OFF;
							PRAGMA journal_mode = MEMORY;
							PRAGMA temp_store = MEMORY;
						";
                        cmd.ExecuteNonQuery();   // no transaction so changes count
                    }

                    // The path goes into a single-quoted SQL literal, so each apostrophe is
                    // doubled. Example: "Bob's.db" becomes "Bob''s.db".
                    oldDB = oldDB.Replace("'", "''");

                    // ATTACH is run before any BeginTransaction, because SQLite refuses to attach
                    // a database while a transaction is open.
                    using (var cmd = new SqliteCommand($"Attach Database '{oldDB}' As OldDB;", conn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                    // The copy script holds several statements. Running them in one transaction
                    // makes them land together or not at all.
                    using (SqliteTransaction transaction = conn.BeginTransaction())
                    {
                        // Copies sound, with is_split forced to -1, as well as imports, groups and
                        // imports_sound. It rebuilds groups_sound by matching each sound's group
                        // text to a group name.
                        using (SqliteCommand cmd = new(insert_newDB_from_oldDB, conn)) {
                            cmd.Transaction = transaction;
                            cmd.ExecuteNonQuery();
                        }
                        // The copy is committed before the macOS step, so that update runs in its
                        // own, separate transaction.
                        transaction.Commit();

                        // ADD MAC ID FOR DRIVE
                        if (Utils.IsMacOS())
                        {
							// On macOS every imported folder is set to useDriveId=0 after the
							// copy.
							using (SqliteTransaction transaction1 = conn.BeginTransaction()) {
								using (SqliteCommand cmd = new("update imports set useDriveId=0", conn)) {
									cmd.Transaction = transaction1;
									cmd.ExecuteNonQuery();
									transaction1.Commit();
								}
							}
						}
					}
					// Must come before the UPDATE below, which calls IsSplitFile in its CASE.
					RegisterIsSplitFileFunction(conn);
					// =====================
					// Apply Split Classification to 'sound' Table
					// =====================
					using (SqliteTransaction transaction = conn.BeginTransaction())
                    {
                        // Only mono rows whose path and folder start with neither "http" nor
                        // "Encrypted" are classified. SQLite LIKE ignores ASCII case, so "HTTP..."
                        // is excluded too. A row the function accepts (>= 0) gets -3, and every
                        // other row keeps its value, which is -1 after the copy.
                        using (SqliteCommand cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = @"
								UPDATE sound
								SET is_split = CASE
									WHEN channels = 1
									 AND NOT path LIKE 'http%' 
									 AND NOT path LIKE 'Encrypted%' 
									 AND NOT folder LIKE 'http%'
									 AND NOT folder LIKE 'Encrypted%'
									 AND IsSplitFile(filename, channels) >= 0
									THEN -3
									ELSE is_split
								END;
								";
                            cmd.Transaction = transaction;
                            // The count covers every row the UPDATE touched, including rows whose
                            // CASE left is_split unchanged.
                            int count = cmd.ExecuteNonQuery();
                            Console.WriteLine($"{count} rows updated with SplitType.");
                        }

                        transaction.Commit();
                    }
                    // Now detach
                    
                    using (var cmd = new SqliteCommand("DETACH DATABASE OldDB;", conn)) {
                        // Detaching after the commits drops the link to oldDB, so the cleanup and
                        // indexing below work on newDB only.
                        cmd.ExecuteNonQuery();
                    }

                    // Deletes the sound rows and link rows of imports named "CloudPack-%" whose
                    // folder contains "-000", then the imports themselves. Sound rows go first,
                    // because their ids are looked up through imports_sound. No column carries
                    // these double-quoted names, so SQLite reads them as string literals.
                    using (SqliteCommand cmd = new (remove_cloudpack_query, conn)) {
						cmd.ExecuteNonQuery();
                    }
					
					//insert v_sound
					using (SqliteTransaction transaction = conn.BeginTransaction()) {
						
                        // Runs INSERT OR IGNORE into v_sound from every sound row, keyed by id,
                        // after the copy and cleanup are done.
                        using (SqliteCommand cmd = new (insert_vsound_query, conn)) {
							cmd.Transaction = transaction;
							cmd.ExecuteNonQuery();
						}
						
						transaction.Commit();
					}

					// =====================
					// Create Indexes
					// =====================
					using (SqliteCommand cmdIdx1 = new("CREATE INDEX idx_folder_path_win ON sound(folder);", conn)) {
						// The indexes are built after all rows are in, so the copy did not have to
						// update them row by row. There is no IF NOT EXISTS, so an index that
						// already exists throws.
						cmdIdx1.ExecuteNonQuery();
					}

					using (SqliteCommand cmdIdx3 = new("CREATE INDEX idx_folder_path_mac ON sound(path);", conn)) {
						cmdIdx3.ExecuteNonQuery();
					}

					using (SqliteCommand cmdIdx5 = new("CREATE INDEX idx_category ON sound(category);", conn)) {
						cmdIdx5.ExecuteNonQuery();
					}

					using (SqliteCommand cmdIdx7 = new("CREATE INDEX idx_subcategory ON sound(subcategory);", conn)) {
						cmdIdx7.ExecuteNonQuery();
					}

					using (SqliteCommand cmdIdx9 = new("CREATE INDEX idx_channels ON sound(channels);", conn)) {
						cmdIdx9.ExecuteNonQuery();
					}

					using (SqliteCommand cmd = new("CREATE INDEX idx_filename ON sound(filename);", conn)) {
						cmd.ExecuteNonQuery();
					}

					// Reached only when every step above succeeded, which is the only path that
					// returns true.
					conn.Close();
                    return true;
                }
            }
            catch {
			}
        }
        // Returned when CreateDatabase fails or any later step throws.
        return false;
    }

    /// <summary>
    /// Looks up the SKU of the cloud pack linked to sound id. If several packs match, the first row
    /// returned wins.
    /// </summary>
    public static string GetSKUFromId(string dbPath, string id)
    { 
        SqliteConnectionStringBuilder builder = new()
        {
            DataSource = dbPath,
			Pooling = false,
            Mode = SqliteOpenMode.ReadOnly
        };

        try
        {
            using (SqliteConnection conn = new (builder.ToString()))
            {
                conn.Open();

                // The id is passed as a parameter, so its text never becomes part of the SQL.
                using (SqliteCommand cmd = new ("SELECT SKU FROM cloudpacks WHERE idCloudPack IN (SELECT idCloudPack FROM cloudpacks_sound WHERE idSound=$id)", conn))
                {
                    cmd.Parameters.AddWithValue("$id", id);
                    // With no matching row, ExecuteScalar gives null and the method returns null.
                    // A NULL SKU comes back as DBNull, the cast throws, and the catch turns that
                    // into "".
                    string SKU = (string)cmd.ExecuteScalar();
                    conn.Close();
                    return SKU;
                }
            }
        }
        catch (Exception) {
        }
        // Any failure, including a missing file or table, gives "" without being logged.
        return "";
    }

    /// <summary>
    /// Returns the track_title for one sound id: null when there is no such row or the title is
    /// NULL, and "" after a logged error.
    /// </summary>
    public static string GetTrackTitleFromId(string dbPath, string id)
    {
        SqliteConnectionStringBuilder builder = new()
        {
            DataSource = dbPath,
			Pooling = false,
            Mode = SqliteOpenMode.ReadOnly
        };

        try
        {
            using (SqliteConnection conn = new(builder.ToString()))
            {
                conn.Open();

                using (SqliteCommand cmd = new("SELECT track_title FROM sound WHERE id=$id", conn))
                {
                    cmd.Parameters.AddWithValue("$id", id);
                    // The "as string" cast turns DBNull or a missing row into null instead of
                    // throwing.
                    var result = cmd.ExecuteScalar() as string;
                    conn.Close();   
                    return result;
                }
            }
        }
        catch (Exception ex)
        {
            Utils.LogWrite( LogEventType.Error, ex.Message);
        }
        return "";
    }

	/// <summary>
	/// Reads default_path from the first row of Options: null when the table is empty or the value
	/// is NULL, and "" after a logged error.
	/// </summary>
	public static string GetDefaultPathForLocalize(string dbPath) {
		SqliteConnectionStringBuilder builder = new() {
			DataSource = dbPath,
			Pooling = false,
			Mode = SqliteOpenMode.ReadOnly
		};

		try {
			using (SqliteConnection conn = new(builder.ToString())) {
				conn.Open();

				using (SqliteCommand cmd = new("SELECT default_path FROM Options", conn)) {
					var result = cmd.ExecuteScalar() as string;
					conn.Close();
					return result;
				}
			}
		} catch (Exception ex) {
            Utils.LogWrite(LogEventType.Error, ex.Message);
		}
		return "";
	}

	/// <summary>
	/// Copy script for ConvertOldDB, run while the old file is attached as OldDB. Sound ids are
	/// kept so the copied link tables still point at the right rows. DateScanned takes DateAdded's
	/// value, and groups_sound is rebuilt from the sound group names instead of being copied.
	/// Microsoft.Data.Sqlite runs each statement of a multi-statement command in turn.
	/// </summary>
	public static readonly string insert_newDB_from_oldDB = "insert into sound (id, path, filename, description, length, bit_depth, channels, date_added, sample_rate, type, cd_title, artist, coding_history, original_date, originator_ref, originator, timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name, rating,\ttape, scene, sync_point, take, track_title, composer, designer, publisher, folder, genre, keywords, copyright, recordist, manufacturer, notes, microphone, directory, is_split) select id, path, filename, description, length, bit_depth, channels, date_added, sample_rate, type, cd_title, artist, coding_history, original_date, originator_ref, originator, timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name, rating, tape, scene, sync_point, take, track_title, composer, designer, publisher, folder, genre, keywords, copyright, recordist, manufacturer, notes, microphone, directory, -1 from OldDB.sound;" +
            "insert into imports (idImport, DateAdded, DateScanned, ImportName, FolderPath, idGroup, isDimmed, useDriveId) select idImport, DateAdded, DateAdded, ImportName, FolderPath, idGroup, isDimmed, useDriveId from OldDB.imports;" +
            "insert into groups select * from OldDB.groups;" +
            "insert into imports_sound select * from OldDB.imports_sound;" +
            "INSERT INTO groups_sound(idGroup, idSound) select gn.idGroup as idGroup, sn.id as id from sound as sn, groups as gn where sn.[group] <> '' and sn.[group] == gn.GroupName;";
    /// <summary>
    /// Appends the sound rows of a database attached as CPDB on the running connection. No id is
    /// copied, so each row gets a new id, with is_cloudpack set to 1 and is_split to -1.
    /// </summary>
    public static readonly string add_Current_from_CPDB =
        "insert into sound (path, filename, description, length, bit_depth, channels, date_added, sample_rate, type, cd_title, artist, coding_history, original_date, originator_ref, originator, timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name, rating,\ttape, scene, sync_point, take, track_title, composer, designer, publisher, folder, genre, keywords, copyright, recordist, manufacturer, notes, microphone, directory, is_cloudpack, is_split) select path, filename, description, length, bit_depth, channels, date_added, sample_rate, type, cd_title, artist, coding_history, original_date, originator_ref, originator, timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name, rating, tape, scene, sync_point, take, track_title, composer, designer, publisher, folder, genre, keywords, copyright, recordist, manufacturer, notes, microphone, directory, 1, -1 from CPDB.sound;";

	#region create_table
	/// <summary>
	/// Current sound layout. IsOldDB checks for its is_cloudpack, markers and dummy columns.
	/// Defaults: rating 3.00, sync_point 0, is_edited 0, is_split -1, is_cloudpack 0 and dummy 'a'.
	/// </summary>
	public static readonly string create_sound_query = @"CREATE TABLE IF NOT EXISTS sound (id INTEGER PRIMARY KEY, path TEXT NOT NULL, filename TEXT NOT NULL, description TEXT NOT NULL, length REAL NOT NULL, bit_depth INTEGER NOT NULL, channels INTEGER NOT NULL, date_added DATE NOT NULL, sample_rate INTEGER NOT NULL, type TEXT, cd_title TEXT, artist TEXT, coding_history TEXT, original_date TEXT, originator_ref TEXT, originator TEXT, timecode INTEGER, subcategory TEXT, category TEXT, comments TEXT, episode TEXT, frame_rate TEXT, ""group"" TEXT, library TEXT, location TEXT, project_name TEXT, rating decimal(5,3) NOT NULL DEFAULT 3.00, tape TEXT, scene TEXT, sync_point INTEGER NOT NULL DEFAULT 0, take TEXT, track_title TEXT, composer TEXT, designer TEXT, publisher TEXT, folder TEXT NOT NULL, genre TEXT, keywords TEXT, copyright TEXT, recordist TEXT, manufacturer TEXT, notes TEXT, microphone TEXT,directory TEXT, origination_time TEXT,unique_id TEXT,bpm REAL,mood TEXT,short_id TEXT,cue_number INTEGER,style TEXT,markers TEXT,is_edited INTEGER NOT NULL DEFAULT 0,is_split INTEGER NOT NULL DEFAULT -1,is_cloudpack INTEGER NOT NULL DEFAULT 0,user1 TEXT,user2 TEXT,user3 TEXT,user4 TEXT,user5 TEXT,user6 TEXT,user7 TEXT,user8 TEXT,dummy TEXT NOT NULL DEFAULT 'a');";
    /// <summary>
    /// New groups default to isDimmed 1, while imports and cloudpacks default to 0.
    /// </summary>
    public static readonly string create_group_query = @"CREATE TABLE IF NOT EXISTS groups (idGroup INTEGER PRIMARY KEY,GroupName TEXT,Color INTEGER, isDimmed INTEGER default 1)";
    /// <summary>
    /// useDriveId defaults to 0. ConvertOldDB also forces it to 0 on macOS after copying the old
    /// value.
    /// </summary>
    public static readonly string create_import_query = @"CREATE TABLE IF NOT EXISTS imports (idImport INTEGER PRIMARY KEY,DateAdded DATE,DateScanned DATE,ImportName TEXT,FolderPath TEXT,idGroup INTEGER, isDimmed INTEGER default 0, useDriveId int default 0);";
    public static readonly string create_cloudpack_query = @"CREATE TABLE IF NOT EXISTS cloudpacks (idCloudPack INTEGER PRIMARY KEY,DateAdded DATE,PurchasedDate DATE,CPName TEXT,SKU TEXT,CompanyName TEXT,Desc TEXT,DownloadPath TEXT,Team TEXT,UserId INTEGER, idGroup INTEGER, isDimmed INTEGER default 0);";
    /// <summary>
    /// The link tables have their own id key and no uniqueness on the pair, so the same import and
    /// sound pair can be stored twice.
    /// </summary>
    public static readonly string create_imports_sound_query = @"CREATE TABLE IF NOT EXISTS imports_sound(id INTEGER NOT NULL PRIMARY KEY,idImport integer NOT NULL,idSound integer NOT NULL);";
    public static readonly string create_groups_sound_query = @"CREATE TABLE IF NOT EXISTS groups_sound(id INTEGER NOT NULL PRIMARY KEY,idGroup integer NOT NULL,idSound integer NOT NULL);";
    /// <summary>
    /// Same join as the last statement of the copy script: sound rows are linked to the group whose
    /// GroupName equals their group text, skipping empty group text.
    /// </summary>
    public static readonly string insert_groupsound_query = @"INSERT INTO groups_sound(idGroup, idSound) select gn.idGroup as idGroup, sn.id as id from sound as sn, groups as gn where sn.[group] <> """" and sn.[group] == gn.GroupName";
    public static readonly string create_cloudpacks_sound_query = @"CREATE TABLE IF NOT EXISTS cloudpacks_sound(id INTEGER NOT NULL PRIMARY KEY,idCloudPack integer NOT NULL,idSound integer NOT NULL);";
    /// <summary>
    /// FTS5 external-content index over sound (content='sound', content_rowid='id'). It keeps only
    /// the search index and reads column values from sound by id. Its column names must match those
    /// in sound, and it stays correct only while the three sound triggers, or a full fill, keep it
    /// in step.
    /// </summary>
    public static readonly string create_v_sound_query = @"CREATE VIRTUAL TABLE IF NOT EXISTS v_sound USING fts5(path, filename, description,length, bit_depth, channels,date_added, sample_rate, type,cd_title, artist,coding_history, original_date,originator_ref, originator, timecode,subcategory, category, comments, episode, frame_rate,[group], library, location,project_name, rating, tape,scene, sync_point, take,track_title, composer, designer,publisher, folder, genre, keywords,copyright, recordist, manufacturer,notes, microphone, directory,origination_time, unique_id,bpm, mood, short_id,cue_number, style, markers, is_edited, is_split, is_cloudpack, user1, user2, user3, user4, user5, user6, user7, user8, dummy,content= 'sound', content_rowid= 'id')";
    /// <summary>
    /// Three statements whose order matters: the sound rows and links are found through imports, so
    /// the imports rows are deleted last.
    /// </summary>
    public static readonly string remove_cloudpack_query =
        "DELETE FROM sound WHERE id in (select idSound from imports_sound where idImport in (select idImport from imports where ImportName like(\"CloudPack-%\") and FolderPath like(\"%-000%\")));" +
        " DELETE FROM imports_sound WHERE idImport in (select idImport from imports where ImportName like(\"CloudPack-%\") and FolderPath like(\"%-000%\"));" +
        " DELETE FROM imports WHERE ImportName like(\"CloudPack-%\") and FolderPath like(\"%-000%\");";
	/// <summary>
	/// Fills v_sound from all current rows, using sound.id as the rowid. CreateDatabase runs it
	/// right after creating the index, and ConvertOldDB runs it after the copy.
	/// </summary>
	public static readonly string insert_vsound_query = @"INSERT OR IGNORE INTO v_sound(rowid,path,filename,description,length,bit_depth,channels,date_added,sample_rate,type,cd_title,artist,coding_history,original_date,originator_ref,originator,timecode,subcategory,category,comments,episode,frame_rate,[group],library,location,project_name,rating,tape,scene,sync_point,take,track_title,composer,designer,publisher,folder,genre,keywords,copyright,recordist,manufacturer,notes,microphone,directory,origination_time,unique_id,bpm,mood,short_id,cue_number,style,markers,is_edited,is_split, is_cloudpack, user1, user2, user3, user4, user5, user6, user7, user8, dummy) select id,path,filename,description,length,bit_depth,channels,date_added,sample_rate,type,cd_title,artist,coding_history,original_date,originator_ref,originator,timecode,subcategory,category,comments,episode,frame_rate,[group],library,location,project_name,rating,tape,scene,sync_point,take,track_title,composer,designer,publisher,folder,genre,keywords,copyright,recordist,manufacturer,notes,microphone,directory,origination_time,unique_id,bpm,mood,short_id,cue_number,style,markers,is_edited, is_split, is_cloudpack, user1, user2, user3, user4, user5, user6, user7, user8, dummy from sound nolock";

    #endregion
    #region trigger
	/// <summary>
	/// Adds each new sound row to the index under its id.
	/// </summary>
	public static readonly string trigger_insert = @"CREATE TRIGGER IF NOT EXISTS sound_insert AFTER INSERT ON sound BEGIN INSERT INTO v_sound(rowid,path,filename,description,length,bit_depth,channels,date_added,sample_rate,type,cd_title,artist,coding_history,original_date,originator_ref,originator,timecode,subcategory,category,comments,episode,frame_rate,[group],library,location,project_name,rating,tape,scene,sync_point,take,track_title,composer,designer,publisher,folder,genre,keywords,copyright,recordist,manufacturer,notes,microphone,directory,origination_time,unique_id,bpm,mood,short_id,cue_number,style,markers,is_edited,is_split,is_cloudpack,user1,user2,user3,user4,user5,user6,user7,user8, dummy) VALUES(new.id,new.path,new.filename,new.description,new.length,new.bit_depth,new.channels,new.date_added,new.sample_rate,new.type,new.cd_title, new.artist,new.coding_history,new.original_date,new.originator_ref,new.originator,new.timecode,new.subcategory,new.category,new.comments,new.episode,new.frame_rate,new.[group],new.library,new.location,new.project_name,new.rating,new.tape,new.scene,new.sync_point,new.take,new.track_title,new.composer,new.designer,new.publisher,new.folder,new.genre,new.keywords,new.copyright,new.recordist,new.manufacturer,new.notes,new.microphone,new.directory,new.origination_time,new.unique_id,new.bpm,new.mood,new.short_id,new.cue_number,new.style,new.markers,new.is_edited,new.is_split,new.is_cloudpack,new.user1,new.user2,new.user3,new.user4,new.user5,new.user6,new.user7,new.user8, new.dummy); END;";
	/// <summary>
	/// The special 'delete' insert into an FTS5 external-content table removes a row's index
	/// entries. The old values must match what was indexed, which is why every old column is
	/// passed.
	/// </summary>
	public static readonly string trigger_delete = $@"CREATE TRIGGER IF NOT EXISTS sound_delete AFTER DELETE ON sound BEGIN INSERT INTO v_sound(v_sound,rowid,path,filename,description,length,bit_depth,channels,date_added,sample_rate,type,cd_title,artist,coding_history,original_date,originator_ref,originator,timecode,subcategory,category,comments,episode,frame_rate,[group],library,location,project_name,rating,tape,scene,sync_point,take,track_title,composer,designer,publisher,folder,genre,keywords,copyright,recordist,manufacturer,notes,microphone,directory,origination_time,unique_id,bpm,mood,short_id,cue_number,style,markers,is_edited,is_split,is_cloudpack,user1,user2,user3,user4,user5,user6,user7,user8, dummy) VALUES('delete',old.id,old.path,old.filename,old.description,old.length,old.bit_depth,old.channels,old.date_added,old.sample_rate,old.type,old.cd_title,old.artist,old.coding_history,old.original_date,old.originator_ref,old.originator,old.timecode,old.subcategory,old.category,old.comments,old.episode,old.frame_rate,old.[group],old.library,old.location,old.project_name,old.rating,old.tape,old.scene,old.sync_point,old.take,old.track_title,old.composer,old.designer,old.publisher,old.folder,old.genre,old.keywords,old.copyright,old.recordist,old.manufacturer,old.notes,old.microphone,old.directory,old.origination_time,old.unique_id,old.bpm,old.mood,old.short_id,old.cue_number,old.style,old.markers,old.is_edited,old.is_split,old.is_cloudpack,old.user1,old.user2,old.user3,old.user4,old.user5,old.user6,old.user7,old.user8, old.dummy); END;";
	/// <summary>
	/// Applies an update as a delete of the old values followed by an insert of the new ones,
	/// keeping v_sound consistent with sound.
	/// </summary>
	public static readonly string trigger_update = $@"CREATE TRIGGER IF NOT EXISTS sound_update AFTER UPDATE ON sound BEGIN INSERT INTO v_sound(v_sound,rowid,path,filename,description,length,bit_depth,channels,date_added,sample_rate,type,cd_title,artist,coding_history,original_date,originator_ref,originator,timecode,subcategory,category,comments,episode,frame_rate,[group],library,location,project_name,rating,tape,scene,sync_point,take,track_title,composer,designer,publisher,folder,genre,keywords,copyright,recordist,manufacturer,notes,microphone,directory,origination_time,unique_id,bpm,mood,short_id,cue_number,style,markers,is_edited,is_split,is_cloudpack,user1,user2,user3,user4,user5,user6,user7,user8, dummy) VALUES('delete',old.id,old.path,old.filename,old.description,old.length,old.bit_depth,old.channels,old.date_added,old.sample_rate,old.type,old.cd_title,old.artist,old.coding_history,old.original_date,old.originator_ref,old.originator,old.timecode,old.subcategory,old.category,old.comments,old.episode,old.frame_rate,old.[group],old.library,old.location,old.project_name,old.rating,old.tape,old.scene,old.sync_point,old.take,old.track_title,old.composer,old.designer,old.publisher,old.folder,old.genre,old.keywords,old.copyright,old.recordist,old.manufacturer,old.notes,old.microphone,old.directory,old.origination_time,old.unique_id,old.bpm,old.mood,old.short_id,old.cue_number,old.style,old.markers,old.is_edited,old.is_split,old.is_cloudpack,old.user1,old.user2,old.user3,old.user4,old.user5,old.user6,old.user7,old.user8, old.dummy); INSERT INTO v_sound(rowid,path,filename,description,length,bit_depth,channels,date_added,sample_rate,type,cd_title,artist,coding_history,original_date,originator_ref,originator,timecode,subcategory,category,comments,episode,frame_rate,[group],library,location,project_name,rating,tape,scene,sync_point,take,track_title,composer,designer,publisher,folder,genre,keywords,copyright,recordist,manufacturer,notes,microphone,directory,origination_time,unique_id,bpm,mood,short_id,cue_number,style,markers,is_edited,is_split,is_cloudpack,user1,user2,user3,user4,user5,user6,user7,user8,dummy) VALUES(new.id,new.path,new.filename,new.description,new.length,new.bit_depth,new.channels,new.date_added,new.sample_rate,new.type,new.cd_title, new.artist,new.coding_history,new.original_date,new.originator_ref,new.originator,new.timecode,new.subcategory,new.category,new.comments,new.episode,new.frame_rate,new.[group],new.library,new.location,new.project_name,new.rating,new.tape,new.scene,new.sync_point,new.take,new.track_title,new.composer,new.designer,new.publisher,new.folder,new.genre,new.keywords,new.copyright,new.recordist,new.manufacturer,new.notes,new.microphone,new.directory,new.origination_time,new.unique_id,new.bpm,new.mood,new.short_id,new.cue_number,new.style,new.markers,new.is_edited,new.is_split,new.is_cloudpack,new.user1,new.user2,new.user3,new.user4,new.user5,new.user6,new.user7,new.user8,new.dummy); END;";
   
    /// <summary>
    /// Deleting a cloud pack deletes its sound rows, which fires sound_delete, and then its link
    /// rows. The link rows go second because the first delete looks up sound ids through them.
    /// </summary>
    public static readonly string trigger_cloudpacks = @"CREATE TRIGGER IF NOT EXISTS delete_cloudpack_cleanup AFTER DELETE ON cloudpacks BEGIN DELETE FROM sound WHERE id IN (SELECT idSound FROM cloudpacks_sound WHERE idCloudPack = OLD.idCloudPack); DELETE FROM cloudpacks_sound WHERE idCloudPack = OLD.idCloudPack; END;";
    /// <summary>
    /// The order is needed: imports_sound is read twice, to find the sound and group links of the
    /// import, before its own rows are deleted.
    /// </summary>
    public static readonly string trigger_imports = @"CREATE TRIGGER IF NOT EXISTS delete_import_cleanup AFTER DELETE ON imports BEGIN DELETE FROM sound WHERE id IN (SELECT idSound FROM imports_sound WHERE idImport = OLD.idImport); DELETE FROM groups_sound WHERE idSound IN (SELECT idSound FROM imports_sound WHERE idImport = OLD.idImport); DELETE FROM imports_sound WHERE idImport = OLD.idImport; END;";
    /// <summary>
    /// Deleting a group removes only its links; the sound rows stay.
    /// </summary>
    public static readonly string trigger_groups = @"CREATE TRIGGER IF NOT EXISTS delete_group_cleanup AFTER DELETE ON groups BEGIN DELETE FROM groups_sound WHERE idGroup = OLD.idGroup; END;";

	#endregion

	#region create_database_<migrate table to sqlite>

	/// <summary>
	/// Creates the tables, the v_sound index and the three sound triggers. Every CREATE uses IF NOT
	/// EXISTS, so running it on an existing catalogue only adds what is missing. There is no
	/// transaction, so after a failure the steps already run stay in place. The error is logged and
	/// the method returns false.
	/// </summary>
	public static bool CreateDatabase(string dbPath) {
        SqliteConnectionStringBuilder builder = new() {
            DataSource = dbPath,
			Pooling = false,
            Mode = SqliteOpenMode.ReadWriteCreate
        };

        // ReadWriteCreate makes the file if it is missing.
        string conn_str = builder.ToString();

        try {
            // The order matters: sound must exist before the triggers that are created on it, and
            // the index fill reads sound.
            using (SqliteConnection conn = new(conn_str)) 
            {
                conn.Open();

                //sound
                using (SqliteCommand cmd = new(create_sound_query)) {
					// Runs after all tables exist.
					cmd.Connection = conn;
                    cmd.ExecuteNonQuery();
				}

                //group
                using (SqliteCommand cmd = new(create_group_query)) {
					cmd.Connection = conn;
                    cmd.ExecuteNonQuery();
				}

                //import
                using (SqliteCommand cmd = new(create_import_query)) {
					cmd.Connection = conn;
					cmd.ExecuteNonQuery();
				}

                //cloudpacks
                using (SqliteCommand cmd = new(create_cloudpack_query)) {
					cmd.Connection = conn;
                    cmd.ExecuteNonQuery();
				}
                //imports_sound
                using (SqliteCommand cmd = new(create_imports_sound_query)) {
					cmd.Connection = conn;
					cmd.ExecuteNonQuery();
				}

                //cloudpacks_sound
                using (SqliteCommand cmd = new(create_cloudpacks_sound_query)) {
					cmd.Connection = conn;
					cmd.ExecuteNonQuery();
				}
                //groups_sound
                using (SqliteCommand cmd = new(create_groups_sound_query)) {
                    cmd.Connection = conn;
					cmd.ExecuteNonQuery();
				}

                //create_v_sound
                using (SqliteCommand cmd = new(create_v_sound_query)) {
					// Creating v_sound after sound lets the fill that follows read its rows.
					cmd.Connection = conn;
					cmd.ExecuteNonQuery();
				}

                //insert_vsound_query
                using (SqliteCommand cmd = new(insert_vsound_query)) {
					// On a new file this inserts nothing. On an existing catalogue it indexes the
					// rows already there, and OR IGNORE skips rowids the index already holds.
					cmd.Connection = conn;
					cmd.ExecuteNonQuery();
				}

                //==========TRIGGER
                //sound_insert
                using (SqliteCommand cmd = new(trigger_insert)) {
					// The triggers are created last, so the index fill above is not repeated
					// through sound_insert.
					cmd.Connection = conn;
					cmd.ExecuteNonQuery();
				}

                //sound_update
                using (SqliteCommand cmd = new(trigger_update)) {
					cmd.Connection = conn;
					cmd.ExecuteNonQuery();
				}
                //sound_delete
                using (SqliteCommand cmd = new(trigger_delete)) {
					cmd.Connection = conn;
					cmd.ExecuteNonQuery();
				}
                // Reached only when every statement succeeded, which is the only path that returns
                // true.
                conn.Close();
				return true;
			}
        }
        catch (Exception ex) {
            Utils.LogWrite( LogEventType.Error, ex.Message);
        }
        return false;
    }

    /// <summary>
    /// Background form of CreateDatabase. It returns true at once, before any work is done, and the
    /// result of the creation is dropped. completedAction runs from RunWorkerCompleted whether or
    /// not creation worked, on the captured synchronisation context when there is one.
    /// </summary>
    public static bool CreateDatabase(string dbPath, bool isShareDB, Action completedAction) {
		BackgroundWorker bw = new ();

		// DoWork runs on a thread-pool thread. Exceptions are already caught inside
		// CreateDatabase, so the worker itself sees none.
		bw.DoWork += delegate (object? s, DoWorkEventArgs e) {
            _ = CreateDatabase(dbPath);
		};
		bw.RunWorkerCompleted += delegate (object? s, RunWorkerCompletedEventArgs e) {
			completedAction();
		};
		bw.RunWorkerAsync();
        return true;
    }

    #endregion

    #region clear_database
    /// <summary>
    /// Deletes everything except the rows that belong to cloud packs, on a background worker, then
    /// runs completedAction. The return value is true at once, and errors are swallowed without
    /// being reported.
    /// </summary>
    public static bool ClearAllLocalRecords(string dbPath, Action completedAction)
    {
        BackgroundWorker bw = new ();

        bw.DoWork += delegate(object? s, DoWorkEventArgs e)
        {
            // ReadWrite mode, so a missing file fails to open instead of being created empty.
            SqliteConnectionStringBuilder builder = new()
            {
                DataSource = dbPath,
				Pooling = false,
                Mode = SqliteOpenMode.ReadWrite
            };

            try {
                using (SqliteConnection conn = new(builder.ToString())) {
                    conn.Open();
                    // Sound rows go first. Each delete fires sound_delete, which keeps v_sound in
                    // step.
                    using (SqliteCommand cmd = new("Delete From sound Where id Not In (Select idSound From cloudpacks_sound)")) {
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }
                    // Group links of the removed rows go next. Links of cloud-pack rows stay.
                    using (SqliteCommand cmd = new("Delete From groups_sound Where idSound Not In (Select idSound From cloudpacks_sound)")) {
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }

                    // split is no longer part of the schema (opening a catalogue drops it), so it is
                    // dropped here too rather than emptied, which failed and stopped the clear.
                    using (SqliteCommand cmd = new("Drop Table If Exists split")) {
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }
                    // All import links and imports go, cloud-pack rows included, because this
                    // check does not look at cloudpacks_sound.
                    using (SqliteCommand cmd = new("Delete From imports_sound")) {
						cmd.Connection = conn;
						cmd.ExecuteNonQuery();
					}
					using (SqliteCommand cmd = new("Delete From imports")) {
						cmd.Connection = conn;
						cmd.ExecuteNonQuery();
					}

					// VACUUM runs after the deletes and outside any transaction, as SQLite
					// requires, and gives the freed pages back to the file system.
					using (SqliteCommand cmd = conn.CreateCommand()) {
							cmd.CommandText = "VACUUM;";
							cmd.ExecuteNonQuery();
						}

					conn.Close();
                }
			}
            catch (Exception ) {
			}

        };


        // Runs even when the clear failed, because DoWork swallows its exceptions.
        bw.RunWorkerCompleted += delegate(object? s, RunWorkerCompletedEventArgs e)
        {
            completedAction();
        };
        bw.RunWorkerAsync();

        return true;
    }

    /// <summary>
    /// Runs the bundled sqlite3 executable with .recover, reads the SQL it gives into a new
    /// database and puts that in place of the damaged one; completedAction gets the outcome.
    /// Returns true whether or not the tool exists.
    /// </summary>
    public static bool RepairDatabase(string dbPath, Action<string> completedAction)
    {
		// The tool must sit in Engine under the application base folder.
		string filePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Engine", "sqlite3.exe");

		if (System.IO.File.Exists(filePath)) 
        {
            // The callback receives the SQL that .recover prints. ReplaceWithRecovered turns it
            // into the outcome string, and completedAction is then skipped when null.
            ProcessCmd.ExecuteCommandAsync(filePath, new[] { dbPath, "-cmd", ".recover", ".exit" }, recovered =>
                completedAction?.Invoke(ReplaceWithRecovered(filePath, dbPath, recovered)));
		}
		else {
            // completedAction is checked for null here and invoked with ?. in the branch above.
            if (completedAction != null) {
				completedAction("Error: sqlite3 executable not found at: " + filePath);
			}
		}

        return true;
    }
    /// <summary>
    /// Builds a new database from the SQL that .recover gave (or, where this sqlite3 can't recover,
    /// from .dump, which reads past damaged pages) and moves it over dbPath, unless it lost a table
    /// the damaged file has. Returns the outcome ("Error: ..." when the damaged file was left as it was).
    /// </summary>
    private static string ReplaceWithRecovered(string sqlite3, string dbPath, string sql)
    {
        // A complete .recover script ends with COMMIT. Anything else, an error message or a build
        // without .recover for example, falls back to .dump.
        if (!sql.TrimEnd().EndsWith("COMMIT;"))
        {
            // This dump runs on the calling thread, inside the ProcessCmd callback.
            sql = ProcessCmd.ExecuteCommand(sqlite3, new[] { dbPath, ".dump" });
            // On a damaged file .dump still writes every row it could read, those past the damaged
            // page too, but ends with a rollback that would throw them all away (and its error message
            // follows): the rows it wrote are committed instead.
            int rollback = sql.LastIndexOf("ROLLBACK; -- due to errors");
            // Example: output of "BEGIN…INSERT…;\nROLLBACK; -- due to errors\nError: …" is cut at
            // the ROLLBACK and ends with "COMMIT;\n" instead. Output without that marker is used
            // as it is.
            if (rollback >= 0)
                sql = sql.Substring(0, rollback) + "COMMIT;\n";
        }
        // Output without any CREATE TABLE holds no schema to rebuild, so the damaged file is left
        // as it is.
        if (!sql.Contains("CREATE TABLE"))
            return "Error: nothing could be recovered from " + dbPath;
        // Writes the SQL to a temporary file with a GUID name, so that .read can load it however
        // long it is.
        string script = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".sql");
        // The new database is built next to the damaged one and is moved over it only after the
        // checks pass.
        string recoveredPath = dbPath + "-recovered";
        try
        {
            File.WriteAllText(script, sql);
            // Removes what a previous run left behind, so .read builds into an empty file.
            File.Delete(recoveredPath);
            ProcessCmd.ExecuteCommand(sqlite3, new[] { recoveredPath, $".read '{script}'" });
            // integrity_check prints exactly "ok" for a sound file. Anything else is passed back
            // as the error text.
            string check = ProcessCmd.ExecuteCommand(sqlite3, new[] { recoveredPath, "PRAGMA integrity_check;" }).Trim();
            if (check != "ok")
                return "Error: the recovered database is not sound: " + check;
            // Compares table names only. A table that is present but emptied still passes this
            // check.
            const string tables = "SELECT name FROM sqlite_master WHERE type = 'table';";
            // Any table listed in the damaged file but missing from the rebuilt one blocks the
            // replacement.
            var lost = Lines(ProcessCmd.ExecuteCommand(sqlite3, new[] { dbPath, tables }))
                .Except(Lines(ProcessCmd.ExecuteCommand(sqlite3, new[] { recoveredPath, tables }))).ToList();
            if (lost.Count > 0)
                return "Error: the recovered database lost its tables: " + string.Join(", ", lost);
            // Old WAL, shared-memory and rollback-journal files are removed first, so SQLite
            // cannot apply a stale journal to the new file.
            foreach (var side in new[] { "-wal", "-shm", "-journal" })
                File.Delete(dbPath + side);
            // Overwrites dbPath. After the move recoveredPath no longer exists, and the Delete in
            // finally does nothing.
            File.Move(recoveredPath, dbPath, true);
            return "Repaired: " + dbPath;
        }
        catch (Exception ex)
        {
            // Exceptions from file work or from ProcessCmd are logged and returned as "Error: …",
            // so completedAction always gets a string.
            Utils.LogWrite(LogEventType.Error, "RepairDatabase: " + ex.Message);
            return "Error: " + ex.Message;
        }
        finally
        {
            // Runs on every path, the early returns included, so neither the script nor a rejected
            // rebuild stays on disk.
            File.Delete(script);
            File.Delete(recoveredPath);
        }
    }

    /// <summary>
    /// Splits tool output into lines, trimming and dropping empty ones. Example:
    /// "sound\r\nimports\n\n" gives ["sound", "imports"], because TrimEntries also removes the \r.
    /// </summary>
    private static string[] Lines(string output) => output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Compacts the file on a background worker. Nothing is returned, errors are logged, and
    /// completedAction, if given, runs afterwards in every case.
    /// </summary>
    public static void RunVacuum(string dbPath, Action completedAction) {
        BackgroundWorker bw = new();
        bw.DoWork += (s, e) => {
            try {
				SqliteConnectionStringBuilder builder = new() {
					DataSource = dbPath,
					Pooling = false,
					Mode = SqliteOpenMode.ReadWrite,
				};
				// ReadWrite mode, so a missing file fails and is logged instead of being created.
				using (SqliteConnection conn = new(builder.ToString())) {
					conn.Open();
					using (SqliteCommand cmd = conn.CreateCommand()) {
						// This blocks until done, but runs on background thread
						cmd.CommandText = "VACUUM;";
						cmd.ExecuteNonQuery();
					}
					conn.Close();
				}
			}
            catch (Exception ex) {
                Utils.LogWrite(LogEventType.Error, ex.Message);
			}
		};
        // Runs after both success and a logged failure.
        bw.RunWorkerCompleted += (s, e) => {
            completedAction?.Invoke();
        };

        bw.RunWorkerAsync();
    }
	#endregion

	#region Backup to .db

	/// <summary>
	/// Copies the live database to backupPath with the sqlite3 .backup command, and the tool's
	/// output goes to completedAction. If the tool is missing, completedAction is never called. The
	/// return is true either way.
	/// </summary>
	public static bool BackupDatabase(string dbPath, string backupPath, Action<string> completedAction)
    {
		string filePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Engine", "sqlite3.exe");

		if (System.IO.File.Exists(filePath))
        {
            // backupPath sits inside single quotes in the command, so a path that contains an
            // apostrophe breaks the argument.
            ProcessCmd.ExecuteCommandAsync(filePath, new[] { dbPath, "-cmd", $".backup '{backupPath}'", ".exit" }, completedAction);
		}

        return true;
    }

    #endregion

    #region BackUp to .zip
    /// <summary>
    /// Zips the given files into one archive named by month, day and hour. Example: 14:05 on 3 July
    /// gives "07.03.14.zip". Errors are swallowed, and true is always returned.
    /// </summary>
    public static bool BackupDatabase(string[] files, string backupFolder = "") {
        string path = Utils.GetAppDatabasePath();   //Database folder
        // A null or empty folder falls back to the default backup folder.
        if (backupFolder == null || backupFolder.Length==0) {
            backupFolder = Utils.GetBackupDatabaseFolder();
        }
        // The name has no year and no minutes, so runs in the same hour, or in the same hour and
        // date of another year, get the same name.
        string zipName = DateTime.Now.ToString("MM.dd.HH") + ".zip";
        string zipPath = Path.Combine(backupFolder, zipName);
        try {
            Utils.CreateZipFile(files, zipPath);
        }
        catch {
        }
        return true;
    }

        /// <summary>
        /// Same as the overload above for a single file, with the file's name in front. Example:
        /// "catalog.db" at 14:05 on 3 July gives "catalog-07.03.14.zip".
        /// </summary>
        public static bool BackupDatabase(string file, string backupFolder = "")
    {
        if (backupFolder == null || backupFolder.Length==0) {
            backupFolder = Utils.GetBackupDatabaseFolder();
        }

        // GetFileNameWithoutExtension drops only the last extension, so "a.b.db" gives "a.b".
        string zipName = Path.GetFileNameWithoutExtension(file) + "-"+DateTime.Now.ToString("MM.dd.HH") + ".zip";
        string zipPath = Path.Combine(backupFolder, zipName);
        try
        {
            // Create the zip file from the single source file
            Utils.CreateZipFile(new string[] { file }, zipPath);
        }
        catch
        {
        }
        return true;
    }

    /// <summary>
    /// Zips the whole application database folder. Unlike the other zip overloads, this one returns
    /// false when the zip could not be made.
    /// </summary>
    public static bool BackupDatabase(string backupFolder = "") {
        string path = Utils.GetAppDatabasePath();   //Database folder
        if (backupFolder == null || backupFolder.Length == 0) {
            backupFolder = Utils.GetBackupDatabaseFolder();
        }
        // Example: 14:05 on 3 July 2024 gives "ALL_07.03.14.24.zip". CreateFromDirectory throws if
        // that file already exists, so a second run in the same hour leaves the earlier zip in
        // place and returns false.
        string zipName = "ALL_"+DateTime.Now.ToString("MM.dd.HH.yy") + ".zip";
        string zipPath = Path.Combine(backupFolder, zipName);
        try {
            // Every file in the folder is included, not only the catalogues.
            System.IO.Compression.ZipFile.CreateFromDirectory(path, zipPath);
        }
        catch {
            // Covers an existing zip of the same name and any other I/O failure.
            return false;
        }
        return true;
    }
    #endregion


    #region ShowTableInfo

    /// <summary>
    /// Sends the table and index names listed by the bundled sqlite3 tool to completedAction, or an
    /// error text when the tool is missing. The return is always true.
    /// </summary>
    public static bool ShowTableInfo(string dbPath, Action<string> completedAction)
    {
		string filePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Engine", "sqlite3.exe");

		if (System.IO.File.Exists(filePath)) 
        {
            ProcessCmd.ExecuteCommandAsync(filePath, new[] { dbPath, "-cmd", ".tables", ".indexes", ".exit" }, completedAction);
		}
		else {
			if (completedAction != null) {
				completedAction("Error: sqlite3 executable not found at: " + filePath);
			}
		}
		return true;
    }

    #endregion

    #region Server_Encrypt

    #region Encrypt_4_EVLEDEX
    /// <summary>
    /// Encrypts the path and folder of every sound row for EVLEDEX use and renames .wav file names
    /// to .flac, all in one transaction. Returns false on any exception. In that case the
    /// transaction is disposed without a commit, so SQLite rolls the changes back.
    /// </summary>
    public static async Task<bool> EncryptDatabaseWithServerForEVLEDEX(string dbPath, string serverName, string password)
    {
        // Each rewritten path starts with this base URL.
        string evledexUrl = Utils.GetServerUrlForEVLEDEX(serverName);

        try
        {
            SqliteConnectionStringBuilder builder = new()
            {
                DataSource = dbPath,
                Pooling = false,
                Mode = SqliteOpenMode.ReadWrite
            };

            using (SqliteConnection conn = new (builder.ToString()))
            {
                conn.Open();
                // path, filename and folder are NOT NULL in the current schema, so GetString below
                // does not meet NULL.
                using (SqliteCommand selectCommand = new ("select id, filename, path, folder from sound"))
                {
                    selectCommand.Connection = conn;
                    using (SqliteDataReader reader = await selectCommand.ExecuteReaderAsync()) 
                    {
                        // The transaction is begun while the reader is open. SQLite lets the same
                        // connection write rows while reading, and all updates are committed
                        // together at the end.
                        using (SqliteTransaction transaction = conn.BeginTransaction())
                        {
                            int count = 0;
                            while (await reader.ReadAsync())
                            {
                                //replace with new path
                                long id = reader.GetInt64(0);
                                string fileName = reader.GetString(1);
                                string path = reader.GetString(2);
                                string folder = reader.GetString(3);
                                // Values that are already encrypted are left as they are, so
                                // running the sweep again does not encrypt twice.
                                if (Encryption.IsEncrypt(path) == false) {

                                    //sfx or nhu folder
                                    string filePath = "";
                                    // The first "sfx/" is searched for, then "nhu/", ignoring
                                    // case. The substring keeps the original case. Example:
                                    // "/Vol/SFX/Door/a.wav" gives the URL + "/SFX/Door/a.wav",
                                    // which then becomes ".flac".
                                    int idx = path.ToLower().IndexOf("sfx/");
                                    if (idx < 0) {
                                        idx = path.ToLower().IndexOf("nhu/");
                                    }
                                    if (idx >= 0) {
                                        string file = path.Substring(idx);
                                        filePath = evledexUrl + "/" + file;
                                        // The extension test ignores case, so ".WAV" is changed as
                                        // well.
                                        if (Path.GetExtension(filePath).ToLower() == ".wav") {
                                            filePath = Path.ChangeExtension(filePath, ".flac");
                                        }
                                    }

                                    // A path with neither folder marker keeps its local form and
                                    // only has its extension switched before encryption.
                                    if (filePath == string.Empty) {
                                        if(Path.GetExtension(path).ToLower() == ".wav") {
                                            path = Path.ChangeExtension(path, ".flac");
                                        }
                                        path = Encryption.Encrypt(path, password, true);
                                    }
                                    else {
                                        path = Encryption.Encrypt(filePath, password, true);
                                    }
                                }
                                if (Encryption.IsEncrypt(folder) == false) 
                                {
									string folderpath = "";
									
                                    // Folders are matched with backslashes. A matched folder has
                                    // every backslash turned into a slash after the URL is added.
                                    // Example: "D:\nhu\Rain" gives the URL + "/nhu/Rain".
                                    int idx = folder.ToLower().IndexOf("sfx\\");
									if (idx < 0) {
										idx = folder.ToLower().IndexOf("nhu\\");
									}
                                    if (idx >= 0) {
                                        string file = folder.Substring(idx);
                                        folderpath = evledexUrl + "\\" + file;
                                        folderpath = folderpath.Replace("\\", "/");
                                    }
									// An unmatched folder is encrypted exactly as stored, with no
									// change of slashes.
									if (folderpath == string.Empty) {
										folder = Encryption.Encrypt(folder, password, true);
									}
									else {
										folder = Encryption.Encrypt(folderpath, password, true);
									}
								}
							    //convert filename extension

								if (Path.GetExtension(fileName).ToLower() == ".wav") {
									// Only the file name extension changes. The file on disk is
									// not touched.
									fileName = Path.ChangeExtension(fileName, ".flac");
								}
								string sql = "";
                                {
                                    // type is set to FLAC on every row, including rows that were
                                    // already encrypted and files that were not .wav.
                                    sql = "UPDATE sound SET path=$path, folder=$folder, filename=$filename, type=\"FLAC\" WHERE id=$id";
                                }
							
                                using (SqliteCommand updateCommand = conn.CreateCommand())
                                {
                                    updateCommand.CommandText = sql;
                                    updateCommand.Parameters.AddWithValue("$path", path);
                                    updateCommand.Parameters.AddWithValue("$folder", folder);
                                    updateCommand.Parameters.AddWithValue("$filename", fileName);
                                    updateCommand.Parameters.AddWithValue("$id", id);
                                    await updateCommand.ExecuteNonQueryAsync();
                                    count++;
                                }
                            }
                            // Only one commit, after every row is processed: one failing row
                            // leaves the whole sweep undone.
                            transaction.Commit();
                        }
                    }
                }
                conn.Close();
            }
            return true;
        }
        catch (Exception ) {
            // Any exception ends the sweep and the method returns false.
            return false;
        }
    }
    #endregion
    #region Encrypt_4_BBC
    /// <summary>
    /// Brought over from the Helper copy of DBUtils (which is not built) because CPServer calls it:
    /// the EVLEDEX sweep with the server path from Utils.GetServerUrlForBBC. Returns false on any error.
    /// </summary>
    public static async Task<bool> EncryptDatabaseWithServerForBBC(string dbPath, string serverName, string password)
    {
        // Only the base URL differs from the EVLEDEX sweep; the path and folder rules are the
        // same.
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

                    // SequentialAccess streams the columns. Each one is read once, in ordinal
                    // order, through GetTextReader.
                    SqliteDataReader reader = await allSamplePathCommand.ExecuteReaderAsync(System.Data.CommandBehavior.SequentialAccess);
                    // Begun after the reader opens. It is committed only when the loop finishes,
                    // and the updates run inside it.
                    SqliteTransaction transaction = conn.BeginTransaction();
                    int count = 0;
                    // The rows are read with the synchronous Read.
                    while (reader.Read())
                    {
                        // The id is read as text and bound as text. SQLite's type affinity still
                        // compares it with the integer key.
                        string id = await reader.GetTextReader(0).ReadToEndAsync();
                        string filename = await reader.GetTextReader(1).ReadToEndAsync();
                        // ReadLineAsync returns the text up to the first line break, so only that
                        // first line of path and folder is processed and written back.
                        string path = await reader.GetTextReader(2).ReadLineAsync();
                        string folder = await reader.GetTextReader(3).ReadLineAsync();
                        // Same rules as the EVLEDEX sweep: "sfx/" is tried before "nhu/", a match
                        // gets the server URL, a .wav becomes .flac, and the value is then
                        // encrypted.
                        if (!Encryption.IsEncrypt(path))
                        {
                            string newPath = "";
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
                            // A path that does not match keeps its local form, with only the
                            // extension switched, before encryption.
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

                        // Folders use backslash markers, and the matched result has its
                        // backslashes turned into slashes.
                        if (!Encryption.IsEncrypt(folder))
                        {
                            string newPath = "";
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
                        // type is set to FLAC on every row, whatever the file's format.
                        string strUpdate = "UPDATE sound SET path=@path, folder=@folder, filename=@filename, type=\"FLAC\" WHERE id=@id";
                        using (SqliteCommand updateCommand = conn.CreateCommand())
                        {
                            updateCommand.CommandText = strUpdate;
                            // A null value is bound as an empty string rather than left out.
                            updateCommand.Parameters.AddWithValue("@path", path ?? "");
                            updateCommand.Parameters.AddWithValue("@folder", folder ?? "");
                            updateCommand.Parameters.AddWithValue("@filename", filename ?? "");
                            updateCommand.Parameters.AddWithValue("@id", id ?? "");
                            await updateCommand.ExecuteNonQueryAsync();
                            count++;
                        }
                    }

                    // Committed once, after all rows. An exception skips the commit and gives
                    // false.
                    transaction.Commit();
                }
                conn.Close();
            }

            return true;
        }
        catch (Exception)
        { }
        // Reached only after an exception. The success path returns true inside the try.
        return false;
    }
    #endregion
    #region Encrypt_4_All

    /// <summary>
    /// Same sweep as the EVLEDEX version, but the server path comes from Utils.ReMappingPath. An
    /// empty result keeps the local path.
    /// </summary>
    public static async Task<bool> EncryptDatabaseWithServer(string dbPath, string serverName, string password, string sku, bool isFree)
    {
        // ReadWrite mode, so a missing file throws at Open and the method returns false.
        try
        {
            SqliteConnectionStringBuilder builder = new()
            {
                DataSource = dbPath,
                Pooling = false,
                Mode = SqliteOpenMode.ReadWrite
            };

            using (SqliteConnection conn = new(builder.ToString()))
            {
                conn.Open();
                using (SqliteCommand selectCommand = new("select id, filename, path, folder from sound"))
                {
                    selectCommand.Connection = conn;
                    using (SqliteDataReader reader = await selectCommand.ExecuteReaderAsync())
                    {
                        using (SqliteTransaction transaction = conn.BeginTransaction())
                        {
                            int count = 0;
                            // The reader stays open while the updates run on the same connection
                            // inside the transaction.
                            while (await reader.ReadAsync())
                            {
                                //replace with new path
                                long id = reader.GetInt64(0);
                                string fileName = reader.GetString(1);
                                string path = reader.GetString(2);
                                string folder = reader.GetString(3);
                                if (Encryption.IsEncrypt(path) == false) {

                                    // The fifth argument is false here. UpdateCPPath passes
                                    // whether the SKU is an EVLEDEX one.
                                    string filePath = Utils.ReMappingPath(serverName, path, sku, isFree, false);

                                    // An empty remap means the path has no server location, and
                                    // the local path is kept.
                                    if (filePath.Length == 0) {
                                        // string.Replace changes every ".wav" in the path and is
                                        // case-sensitive. Example: "a.wav" becomes "a.flac", but
                                        // "A.WAV" is left as it is.
                                        path = path.Replace(".wav", ".flac");
                                        path = Encryption.Encrypt(path, password, true);
                                    }
                                    else 
                                    {
                                        // The same case-sensitive Replace is applied to the
                                        // remapped path.
                                        filePath = filePath.Replace(".wav", ".flac");
                                        path = Encryption.Encrypt(filePath, password, true);
                                    }
                                }
                                if (Encryption.IsEncrypt(folder) == false) {
									// Folders are remapped the same way, but their extension is
									// not changed.
									string filePath = Utils.ReMappingPath(serverName, folder, sku, isFree, false);
									if (filePath.Length == 0) {
										folder = Encryption.Encrypt(folder, password, true);
									}
									else {
										folder = Encryption.Encrypt(filePath, password, true);
									}
								}
                                //convert filename extension
								bool isWav = Path.GetExtension(fileName).ToLower() == ".wav";
								// The extension test here ignores case, unlike the Replace calls
								// on path.
								if (isWav)
									fileName = Path.ChangeExtension(fileName, ".flac");
								string sql = "";
                                {
                                    // type is set to FLAC only for rows whose file name was .wav.
                                    // Other rows keep their type.
                                    sql = isWav ? "UPDATE sound SET path=$path, folder=$folder, filename=$filename, type=\"FLAC\" WHERE id=$id" : "UPDATE sound SET path=$path, folder=$folder, filename=$filename WHERE id=$id";
                                }
                                using (SqliteCommand updateCommand = conn.CreateCommand())
                                {
                                    updateCommand.CommandText = sql;
                                    updateCommand.Parameters.AddWithValue("$path", path);
                                    updateCommand.Parameters.AddWithValue("$folder", folder);
                                    updateCommand.Parameters.AddWithValue("$filename", fileName);
                                    updateCommand.Parameters.AddWithValue("$id", id);
                                    await updateCommand.ExecuteNonQueryAsync();
                                    count++;
                                }
                            }
                            // One commit covers all rows, so an exception leaves none of them
                            // changed.
                            transaction.Commit();
                        }
                    }
                }
                conn.Close();
            }
            return true;
        }
        catch (Exception ) {
            // Every exception ends the sweep and is reported only as false.
            return false;
        }
    }
        #endregion

        /// <summary>
        /// async void: callers cannot await this or see its errors, and every exception is
        /// swallowed. Only encrypted path and folder values are remapped; one with no place on the
        /// server (an empty remap) is kept. Rows whose remapped values are unchanged are not written.
        /// </summary>
        public static async void UpdateCPPath(string cpDBPath, string serverName, string userId, string sku)
        {
            // No result reaches the caller. The catch at the end swallows every failure, including
            // a missing database file.
            try
            {
                // ReadWriteCreate makes an empty file when cpDBPath is missing. The select then
                // fails and the catch swallows the error.
                SqliteConnectionStringBuilder builder = new()
                {
                    DataSource = cpDBPath,
					Pooling = false,
                    Mode = SqliteOpenMode.ReadWriteCreate
                };

                using (SqliteConnection conn = new (builder.ToString()))
                {
                    conn.Open();
                    using (SqliteCommand selectCommand = new ("select id, filename, path, folder from sound"))
                    {
                        selectCommand.Connection = conn;
                        using (SqliteDataReader reader = await selectCommand.ExecuteReaderAsync())
                        {
                            using (SqliteTransaction transaction = conn.BeginTransaction())
                            {
                                // Matched on the SKU's lower-case form, so "EVLEDEX-" counts as
                                // well.
                                bool isEVLEDEX = sku.ToLower().Contains("evledex-");
                                int count = 0;
                                // Reset for every row, so each row's write depends only on its own
                                // path and folder.
                                bool bChanged = false;
                                while (await reader.ReadAsync())
                                {
                                    bChanged = false;
                                    long id = reader.GetInt64(0);
                                    string fileName = reader.GetString(1);
                                    
                                    string path = reader.GetString(2);
                                    if (Encryption.IsEncrypt(path))
                                    {
										// The choice of key uses EndsWith("-000"), while the remap
										// below uses Contains("-000"). Example: "ABC-000" passes
										// both, but "ABC-000-X" is decrypted only with userId and
										// still remapped as free.
										if (sku.EndsWith("-000")) {
											// A path rewritten here before (or encrypted by the
											// download) is stored under userId, which the free-pack
											// key does not open ("").
											string freePath = Encryption.Decrypt(path, "<free-pack-key>");
											// An empty result from the first key counts as
											// failure, and the value is decrypted again with
											// userId.
											path = freePath.Length > 0 ? freePath : Encryption.Decrypt(path, userId);
										}
										else {
											path = Encryption.Decrypt(path, userId);
										}
										// The decrypted path is remapped for this server and SKU.
										string filePath = Utils.ReMappingPath(serverName, path, sku, sku.Contains("-000"), isEVLEDEX);
										// A value is rewritten only when the remap gives a
										// non-empty result that differs from the decrypted value.
										if (filePath.Length > 0 && path != filePath)
                                        {
											// The same case-sensitive Replace: every ".wav"
											// becomes ".flac".
											filePath = filePath.Replace(".wav", ".flac");
											// The rewritten value is always encrypted with userId,
											// even when it was read with the free-pack key. The
											// next run therefore needs the userId fallback.
											path = Encryption.Encrypt(filePath, userId, true);
                                            bChanged = true;
                                        }
                                    }

                                    string folder = reader.GetString(3);
                                    // Folder values follow the same decrypt, remap and re-encrypt
                                    // steps, without the extension change.
                                    if (Encryption.IsEncrypt(folder)) {
										// Key choice is the same as for the path.
										if (sku.EndsWith("-000")) {
											string freeFolder = Encryption.Decrypt(folder, "<free-pack-key>");
											folder = freeFolder.Length > 0 ? freeFolder : Encryption.Decrypt(folder, userId);
										}
										else {
											folder = Encryption.Decrypt(folder, userId);
										}
                                        // The same ReMappingPath arguments as for the path, with
                                        // the folder as input.
                                        string filePath = Utils.ReMappingPath(serverName, folder, sku, sku.Contains("-000"), isEVLEDEX);
										// A folder is re-encrypted only when its remap is
										// non-empty and differs from the decrypted value.
										if (filePath.Length > 0 && folder != filePath) {

											folder = Encryption.Encrypt(filePath, userId, true);
											bChanged = true;
										}
									}

                                    // A row is written when either its path or its folder was
                                    // rewritten.
                                    if (bChanged)
                                    {
                                        // The file name is written back unchanged, but type is set
                                        // to FLAC on every row written.
                                        string sql = "UPDATE sound SET path=$path, folder=$folder, filename=$filename, type=\"FLAC\" WHERE id=$id";
                                        using (SqliteCommand updateCommand = conn.CreateCommand())
                                        {
                                            updateCommand.CommandText = sql;
                                            updateCommand.Parameters.AddWithValue("$path", path);
                                            updateCommand.Parameters.AddWithValue("$folder", folder);
                                            updateCommand.Parameters.AddWithValue("$filename", fileName);
                                            updateCommand.Parameters.AddWithValue("$id", id);
                                            
                                            await updateCommand.ExecuteNonQueryAsync();
                                        }
                                    }
                                    count++;
                                }
                                // All updates are committed together after the last row.
                                transaction.Commit();
                            }
                        }
                    }
                    conn.Close();
                }
            }
            catch {
            }
        }

    #endregion

    #region Migration scripts for updates

    public static void RefreshUCSMetadata(string dbPath)
    {
        
    }

 
    #endregion

}
