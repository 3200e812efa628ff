/*
 * Keeps one SQLite connection to a table named sound, where each row describes an audio file or
 * one region of it, and runs every query and update against it. AddFile builds a row from a file
 * path, BASS channel info and a tag list: it binds defaults on one insert command and then calls
 * format-specific helpers that overwrite parameters in turn, so the order of those calls decides
 * which tag wins. The remaining methods each run a single statement on dbConnection, so Open or
 * Create must succeed first and Close or Dispose ends the session. Most methods catch failures and
 * report them through the log, the caller's strErrors collection or WindowMain.ShowError,
 * returning 0, false or an empty string instead of throwing.
 */
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Windows;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Globalization;

using ElveZo.Chunks;
using ElveZo.Configuration;

namespace ElveZo
{
	/// <summary>
	/// Every command is built on the dbConnection property; Open and Create set it and Close clears
	/// it. While it is null, commands fail when they execute and each method's catch block reports
	/// that failure.
	/// </summary>
	public class DatabaseController: IDisposable
	{
		#region Constants

		public const int INSERT_BATCH_SIZE = 100;
		/// <summary>
		/// Reads every column of one row by id, in the same order as columnNames; index and group
		/// are bracketed because both are SQL keywords.
		/// </summary>
		public const string selectCommandText =
"SELECT " +
" id, folder, filename, description, sample_rate, " +
" path, start, length, hide_me, bitrate, channels, date_added, type, cd_title, " +
" artist, coding_history, original_date, originator_ref, originator, timecode, " +
" category_short, category, [index], comment, episode, frame_rate, [group], " +
" library, location, project_name, rating, tape, scene, snap_point, take, " +
" track_title,composer,designer,publisher, genre" +
" FROM " +
" sound" +
" WHERE " +
" id=:id;";

		/// <summary>
		/// Single-column read used by SelectStart; start is a TEXT column, so the value comes back
		/// as text such as "2.50".
		/// </summary>
		public const string SelectStartCommandText =
"SELECT " +
" start" +
" FROM " +
" sound" +
" WHERE " +
" id=:id;";

		/// <summary>
		/// Single-column read used by SelectLength; like start, length is stored as text.
		/// </summary>
		public const string SelectLengthCommandText =
"SELECT " +
" length" +
" FROM " +
" sound" +
" WHERE " +
" id=:id;";

		/// <summary>
		/// Rewrites every column except id and folder for the row matching :id, so a caller must
		/// bind 38 column parameters plus id.
		/// </summary>
		public const string updateCommandText =
		"UPDATE sound " +
		"SET " +
		" filename=:filename, description=:description, sample_rate=:sample_rate, " +
		"path=:path, start=:start, length=:length, hide_me=:hide_me, bitrate=:bitrate, channels=:channels, date_added=:date_added, type=:type, cd_title=:cd_title, " +
		"artist=:artist, coding_history=:coding_history, original_date=:original_date, originator_ref=:originator_ref, originator=:originator, timecode=:timecode, " +
		"category_short=:category_short, category=:category, [index]=:index, comment=:comment, episode=:episode, frame_rate=:frame_rate, [group]=:group, " +
		"library=:library, location=:location, project_name=:project_name, rating=:rating, tape=:tape, scene=:scene, snap_point=:snap_point, take=:take, " +
		"track_title=:track_title, composer=:composer, designer=:designer, publisher=:publisher, genre=:genre" +
		" WHERE " +
		" id=:id;";

		public const string updateDescriptionCommandText =
		"UPDATE sound " +
		"SET " +
		" description=:description" +
		" WHERE " +
		" id=:id;";

		/// <summary>
		/// The type column is set to the literal 'WAVE' whatever the row held before; folder and
		/// path are left unchanged.
		/// </summary>
		public const string updateFilenameCommandText =
		"UPDATE sound " +
		"SET " +
		" filename=:filename, " +
		" length=:length, " +
		" channels=:channels, " +
		" type='WAVE'" +
		" WHERE " +
		" id=:id;";


		public const string updateStartCommandText =
		"UPDATE sound " +
		"SET " +
		" start=:start" +
		" WHERE " +
		" id=:id;";

		public const string updateLengthCommandText =
		"UPDATE sound " +
		"SET " +
		" length=:length" +
		" WHERE " +
		" id=:id;";

		/// <summary>
		/// Lists every column except id, which SQLite assigns because id is INTEGER PRIMARY KEY.
		/// The trailing select last_insert_rowid() is a second statement, and AddFile runs the text
		/// with ExecuteNonQuery, so only the affected-row count comes back.
		/// </summary>
		public const string insertCommandText =
		"INSERT INTO sound (folder, filename, description, sample_rate, " +
		" path, start, length, hide_me, bitrate, channels, date_added, type, cd_title, " +
		" artist, coding_history, original_date, originator_ref, originator, timecode, " +
		" category_short, category, [index], comment, episode, frame_rate, [group], " +
		" library, location, project_name, rating, tape, scene, snap_point, take, " +
		" track_title,composer,designer,publisher, genre)" +
		" VALUES(:folder, :filename, :description, :sample_rate, " +
		" :path, :start, :length, :hide_me, :bitrate, :channels, :date_added, :type, :cd_title, " +
		" :artist, :coding_history, :original_date, :originator_ref, :originator, :timecode, " +
		" :category_short, :category, :index, :comment, :episode, :frame_rate, :group, " +
		" :library, :location, :project_name, :rating, :tape, :scene, :snap_point, :take, " +
		" :track_title, :composer, :designer, :publisher, :genre); select last_insert_rowid();";

		public const string deleteCommandText =
		"DELETE FROM " +
		"sound" +
		" WHERE " +
		"id=:id;";
		/// <summary>
		/// Deliberately ends after "IN("; Delete(count, Ids) appends the comma-separated ids and
		/// the closing ");".
		/// </summary>
		public const string deleteBatchCommandText =
		"DELETE FROM " +
		"sound" +
		" WHERE " +
		"id IN(";

		/// <summary>
		/// Schema of the single table. start and length are TEXT and hold numbers that AddFile
		/// formats with two decimals; index, rating and snap_point default to 1, 3 and 0, the same
		/// values AddFile binds by default. "index" and "group" are quoted because they are
		/// keywords.
		/// </summary>
		public const string createCommandTex =
		"CREATE TABLE sound " +
		"(id INTEGER PRIMARY KEY, " +
		"path TEXT NOT NULL, " +
		"filename TEXT NOT NULL, " +
		"description TEXT NOT NULL, " +
		"start TEXT NOT NULL, " +
		"length TEXT NOT NULL, " +
		"hide_me INTEGER NOT NULL, " +
		"bitrate INTEGER NOT NULL, " +
		"channels INTEGER NOT NULL, " +
		"date_added TEXT NOT NULL, " +
		"sample_rate INTEGER NOT NULL, " +
		"type TEXT, " +
		"cd_title TEXT, " +
		"artist TEXT, " +
		"coding_history TEXT, " +
		"original_date TEXT, " +
		"originator_ref TEXT, " +
		"originator TEXT, " +
		"timecode INTEGER, " +
		"category_short TEXT, " +
		"category TEXT, " +
		"\"index\" INTEGER NOT NULL DEFAULT 1, " +
		"comment TEXT, " +
		"episode TEXT, " +
		"frame_rate TEXT, " +
		"\"group\" TEXT, " +
		"library TEXT, " +
		"location TEXT, " +
		"project_name TEXT, " +
		"rating INTEGER NOT NULL DEFAULT 3, " +
		"tape TEXT, " +
		"scene TEXT, " +
		"snap_point INTEGER NOT NULL DEFAULT 0, " +
		"take TEXT, " +
		"track_title TEXT, " +
		"composer TEXT, " +
		"designer TEXT, " +
		"publisher TEXT, " +
		"folder TEXT NOT NULL, " +
		"genre TEXT)";

		/// <summary>
		/// For each group of rows that are equal in every listed column, keeps only the row with
		/// the highest id. id, description, date_added, coding_history and snap_point are not
		/// grouped on, so rows that differ only in those columns still count as duplicates.
		/// SQLite's GROUP BY puts NULLs in the same column into one group.
		/// </summary>
		public const string removeDuplicatesCommandText =
		"DELETE FROM " +
		"sound " +
		"WHERE " +
		"id NOT IN (" +
		"SELECT " +
		" MAX(id) FROM " +
		" sound GROUP BY " +
		" folder, filename, sample_rate, " +
		" path, start, length, hide_me, bitrate, channels, type, cd_title, " +
		" artist, original_date, originator_ref, originator, timecode, " +
		" category_short, category, [index], comment, episode, frame_rate, [group], " +
		" library, location, project_name, rating, tape, scene, take, " +
		" track_title,composer,designer,publisher, genre)";

		/// <summary>
		/// In this template and the next two, {0} is the column as written in SQL (bracketed for
		/// index and group) and {1} is the parameter name; the value itself is always bound, never
		/// formatted into the text.
		/// </summary>
		public const string hideContextMenuCommandText =
		"UPDATE sound " +
		"SET " +
		" hide_me=1" +
		" WHERE " +
		" {0}=:{1};";

		public const string showContextMenuCommandText =
		"UPDATE sound " +
		"SET " +
		" hide_me=0" +
		" WHERE " +
		" {0}=:{1};";

		public const string deleteContextMenuCommandText =
		"DELETE FROM sound " +
		"WHERE " +
		" {0}=:{1};";

		/// <summary>
		/// {0} is replaced by the marker ":id" in GetFolderById, so the id is still bound as a
		/// parameter.
		/// </summary>
		public const string folderSelectCommand =
		"SELECT " +
		"folder " +
		"FROM " +
		"sound " +
		"WHERE " +
		"id={0};";

		/// <summary>
		/// The 40 column names, id included, without brackets. IsColumnName checks field names
		/// against this list before they are placed into SQL text by the *EntitiesWith methods and
		/// GetUnique.
		/// </summary>
		private static readonly string[] columnNames = new string[] { "id", "folder", "filename", "description", "sample_rate",
	"path", "start", "length", "hide_me", "bitrate", "channels", "date_added", "type", "cd_title",
	"artist", "coding_history", "original_date", "originator_ref", "originator", "timecode",
	"category_short", "category", "index", "comment", "episode", "frame_rate", "group",
	"library", "location", "project_name", "rating", "tape", "scene", "snap_point", "take",
	"track_title", "composer", "designer", "publisher", "genre" };

		#endregion Constants

		#region Properties

		/// <summary>
		/// Set by Open after a successful connect and by Create before it opens the new file; Close
		/// resets it to an empty string.
		/// </summary>
		public string dbPath {get; set;}

		public string dbConnectionString {get; set;}

		/// <summary>
		/// Shared by every command in this class; null until Open or Create runs.
		/// </summary>
		public SQLiteConnection dbConnection {get; set;}

		#endregion Properties

		/// <summary>
		/// Starts disconnected, so isConnected returns false until Open or Create succeeds.
		/// </summary>
		public DatabaseController()
		{
			dbPath = "";
			dbConnectionString = "";
			dbConnection = null;
		}

		#region Attributes

		/// <summary>
		/// Case-insensitive exact match, so "Sample_Rate" passes but "sample rate" does not
		/// (GetUnique converts spaces to underscores first). A null name returns false instead of
		/// throwing.
		/// </summary>
		private static bool IsColumnName(string name)
		{
			return name != null && Array.Exists(columnNames, c => string.Compare(c, name, StringComparison.OrdinalIgnoreCase) == 0);
		}

		/// <summary>
		/// Only ConnectionString decides what is opened; Path is just recorded. dbConnection is
		/// assigned before Open is called, so after a failure it holds the unopened connection
		/// while dbPath and dbConnectionString keep their earlier values, and the method logs the
		/// error and returns false.
		/// </summary>
		public bool Open(string Path, string ConnectionString)
		{
			try
			{
				dbConnection = new SQLiteConnection(ConnectionString);
				dbConnection.Open();
				dbPath = Path;
				dbConnectionString = ConnectionString;
			}
			catch(Exception e)
			{
				Utils.LogWrite(LogEventType.Error, string.Format("DatabaseController: Couldn't connect to database {0}\n{1}", Path, e.Message));
				return false;
			}
			return true;
		}

		public bool isConnected()
		{
			// Open, Connecting, Executing and Fetching all count as connected; only null, Closed
			// or Broken count as disconnected.
			return (dbConnection != null && (dbConnection.State != System.Data.ConnectionState.Closed && dbConnection.State != System.Data.ConnectionState.Broken));
		}

		/// <summary>
		/// Turns a BASS channel type into the display text stored in the type column. Tracker
		/// formats get their tracker names, the three WAVE codes share "WAVE", and any unmatched
		/// value becomes "Unknown Type".
		/// </summary>
		public static string stringWithChannelType(int ctype)
		{
			string typeString;
			string addString="";
			const int BASS_CTYPE_STREAM_MO3					= 0x00000100;
			const int BASS_CTYPE_SAMPLE						= 0x00000001;
			const int BASS_CTYPE_RECORD						= 0x00000002;
			const int BASS_CTYPE_STREAM						= 0x00010000;
			const int BASS_CTYPE_STREAM_OGG					= 0x00010002;
			const int BASS_CTYPE_STREAM_MP1					= 0x00010003;
			const int BASS_CTYPE_STREAM_MP2					= 0x00010004;
			const int BASS_CTYPE_STREAM_MP3					= 0x00010005;
			const int BASS_CTYPE_STREAM_AIFF				= 0x00010006;
			const int BASS_CTYPE_STREAM_CA					= 0x00010007;
			const int BASS_CTYPE_MUSIC_MOD					= 0x00020000;
			const int BASS_CTYPE_MUSIC_MTM					= 0x00020001;
			const int BASS_CTYPE_MUSIC_S3M					= 0x00020002;
			const int BASS_CTYPE_MUSIC_XM					= 0x00020003;
			const int BASS_CTYPE_MUSIC_IT					= 0x00020004;
			const int BASS_CTYPE_STREAM_WAV					= 0x00040000;
			const int BASS_CTYPE_STREAM_WAV_PCM				= 0x00050001;
			const int BASS_CTYPE_STREAM_WAV_FLOAT			= 0x00050003;
			// When the MO3 flag is set, the mask 0x000ffeff clears that bit and everything above
			// bit 19, then " (MO3)" is appended. For example 0x00010105 becomes 0x00010005, which
			// returns "MP3 (MO3)".
			if((ctype & BASS_CTYPE_STREAM_MO3) != 0)
			{
				ctype &= (0x000fffff - BASS_CTYPE_STREAM_MO3);
				addString = " (MO3)";
			}
			switch(ctype)
			{
				case BASS_CTYPE_SAMPLE: typeString = "Sample"; break;
				case BASS_CTYPE_RECORD: typeString = "Recording Channel"; break;
				case BASS_CTYPE_STREAM: typeString = "User Stream"; break;
				case BASS_CTYPE_STREAM_OGG: typeString = "OGG"; break;
				case BASS_CTYPE_STREAM_MP1: typeString = "MP1"; break;
				case BASS_CTYPE_STREAM_MP2: typeString = "MP2"; break;
				case BASS_CTYPE_STREAM_MP3: typeString = "MP3"; break;
				case BASS_CTYPE_STREAM_AIFF: typeString = "AIFF"; break;
				case BASS_CTYPE_STREAM_CA: typeString = "CoreAudio"; break;
				case 0x00000100: typeString = "Floating-point PCM WAVE"; break;
				case BASS_CTYPE_STREAM_WAV_FLOAT:
				case BASS_CTYPE_STREAM_WAV_PCM:
				case BASS_CTYPE_STREAM_WAV: typeString = "WAVE"; break;
				case BASS_CTYPE_MUSIC_MOD: typeString = "MOD"; break;
				case BASS_CTYPE_MUSIC_MTM: typeString = "MultiTracker"; break;
				case BASS_CTYPE_MUSIC_S3M: typeString = "ScreamTracker 3"; break;
				case BASS_CTYPE_MUSIC_XM: typeString = "FastTracker 2"; break;
				case BASS_CTYPE_MUSIC_IT: typeString = "Impulse Tracker"; break;
				default: typeString = "Unknown Type"; break;
			}
			return typeString + addString;
		}

		#region AddFile helpers
		/// <summary>
		/// Scans the whole list for tags whose Chunk is exactly "MP3.ID3v1" and copies seven names
		/// into columns (Album goes to cd_title, Year to original_date). Matching is
		/// case-sensitive, and a later tag with the same name overwrites an earlier one.
		/// </summary>
		public void AddFileMP3ID3v1Parameters(SQLiteCommand insertCommand, IList<Tag> tags)
		{
			for (int i=0; i < tags.Count; i++)
			{
				if (tags[i].Chunk.CompareTo("MP3.ID3v1") == 0)
				{
					if (tags[i].Name.CompareTo("Title") == 0)
					{
						insertCommand.Parameters["track_title"].Value = tags[i].Value;
					}
					else if(tags[i].Name.CompareTo("Artist") == 0)
					{
						insertCommand.Parameters["artist"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Album") == 0)
					{
						insertCommand.Parameters["cd_title"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Comment") == 0)
					{
						// An empty comment leaves description as it was, which at this point is
						// the file name that AddFile bound.
						if (tags[i].Value.Length > 0)
							insertCommand.Parameters["description"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Track") == 0)
					{
						int parsedValue;
						// A value that doesn't parse as an integer, such as "3/12", stores 1, the
						// schema default.
						insertCommand.Parameters["index"].Value = (Int32.TryParse(tags[i].Value, out parsedValue)) ? Convert.ToInt32(tags[i].Value) : 1;
					}
					else if (tags[i].Name.CompareTo("Genre") == 0)
					{
						insertCommand.Parameters["genre"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Year") == 0)
					{
						insertCommand.Parameters["original_date"].Value = tags[i].Value;
					}
				}
			}
		}

		/// <summary>
		/// Same mapping as ID3v1, plus Descrition to comment, Publisher and Composer. AddFile calls
		/// this after the ID3v1 helper, so ID3v2 values replace ID3v1 values wherever both are
		/// present.
		/// </summary>
		public void AddFileMP3ID3v2Parameters(SQLiteCommand insertCommand, IList<Tag> tags)
		{
			for (int i = 0; i < tags.Count; i++)
				if (tags[i].Chunk.CompareTo("MP3.ID3v2") == 0)
				{
					if (tags[i].Name.CompareTo("Title") == 0)
					{
						insertCommand.Parameters["track_title"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Artist") == 0)
					{
						insertCommand.Parameters["artist"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Album") == 0)
					{
						insertCommand.Parameters["cd_title"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Comment") == 0)
						{
							if (tags[i].Value.Length > 0)
								insertCommand.Parameters["description"].Value = tags[i].Value;
						}
					else if (tags[i].Name.CompareTo("Track") == 0)
					{
						int parsedValue;
						insertCommand.Parameters["index"].Value = (Int32.TryParse(tags[i].Value, out parsedValue)) ? Convert.ToInt32(tags[i].Value) : 1;
					}
					else if (tags[i].Name.CompareTo("Genre") == 0)
					{
						insertCommand.Parameters["genre"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Year") == 0)
					{
						insertCommand.Parameters["original_date"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Descrition") == 0)
					{
						insertCommand.Parameters["comment"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Publisher") == 0)
					{
						insertCommand.Parameters["publisher"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Composer") == 0)
					{
						insertCommand.Parameters["composer"].Value = tags[i].Value;
					}
				}
		}

		/// <summary>
		/// Reads tags from chunk "OGG.VORBIS" using upper-case Vorbis-style names. VERSION goes to
		/// take, DATE to original_date and LOCATION to location; DESCRIPTION is copied only when
		/// non-empty.
		/// </summary>
		public void AddFileOggParameters(SQLiteCommand insertCommand, IList<Tag> tags)
		{
			for (int i=0; i < tags.Count; i++)
				if (tags[i].Chunk.CompareTo("OGG.VORBIS") == 0)
				{
					if (tags[i].Name.CompareTo("TITLE") == 0)
					{
						insertCommand.Parameters["track_title"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("ARTIST") == 0)
					{
						insertCommand.Parameters["artist"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("ALBUM") == 0)
					{
						insertCommand.Parameters["cd_title"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("VERSION") == 0)
					{
						insertCommand.Parameters["take"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("TRACKNUMBER") == 0)
					{
						int parsedValue;
						// TRACKNUMBER follows the same rule as the ID3 Track tag: text that isn't
						// an integer stores 1.
						insertCommand.Parameters["index"].Value = (Int32.TryParse(tags[i].Value, out parsedValue)) ? Convert.ToInt32(tags[i].Value) : 1;
					}
					else if (tags[i].Name.CompareTo("DESCRIPTION") == 0)
						{
							if (tags[i].Value.Length > 0)
								insertCommand.Parameters["description"].Value = tags[i].Value;
						}
					else if (tags[i].Name.CompareTo("GENRE") == 0)
					{
						insertCommand.Parameters["genre"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("DATE") == 0)
					{
						insertCommand.Parameters["original_date"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("LOCATION") == 0)
					{
						insertCommand.Parameters["location"].Value = tags[i].Value;
					}
				}
		}

		/// <summary>
		/// The chunk decides the column and the tag must be named Description: AIF.NAME goes to
		/// description (only when non-empty), AIF.AUTH to artist and AIF.ANNO to comment.
		/// </summary>
		public void AddFileAifParameters(SQLiteCommand insertCommand, IList<Tag> tags)
		{
			for (int i = 0; i < tags.Count; i++)
			{
				if (tags[i].Chunk.CompareTo("AIF.NAME") == 0)
				{
					if(tags[i].Name.CompareTo("Description") == 0)
						if(tags[i].Value.Length > 0)
							insertCommand.Parameters["description"].Value = tags[i].Value;
				} else
				if (tags[i].Chunk.CompareTo("AIF.AUTH") == 0)
				{
					if(tags[i].Name.CompareTo("Description") == 0)
						insertCommand.Parameters["artist"].Value = tags[i].Value;
				} else
				if (tags[i].Chunk.CompareTo("AIF.APPL") == 0)
				{
					if(tags[i].Name.CompareTo("Description") == 0)
					{
					}
				} else
				if (tags[i].Chunk.CompareTo("AIF.ANNO") == 0)
				{
					if (tags[i].Name.CompareTo("Description") == 0)
						insertCommand.Parameters["comment"].Value = tags[i].Value;
				}
			}
		}

		/// <summary>
		/// Same name-to-column mapping as the ID3v2 helper, applied to tags whose Chunk is "WMA".
		/// </summary>
		public void AddFileWmaParameters(SQLiteCommand insertCommand, IList<Tag> tags)
		{
			for (int i = 0; i < tags.Count; i++)
				if (tags[i].Chunk.CompareTo("WMA") == 0)
				{
					if (tags[i].Name.CompareTo("Title") == 0)
					{
						insertCommand.Parameters["track_title"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Artist") == 0)
					{
						insertCommand.Parameters["artist"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Album") == 0)
					{
						insertCommand.Parameters["cd_title"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Comment") == 0)
						{
							if (tags[i].Value.Length > 0)
								insertCommand.Parameters["description"].Value = tags[i].Value;
						}
					else if (tags[i].Name.CompareTo("Track") == 0)
					{
						int parsedValue;
						insertCommand.Parameters["index"].Value = (Int32.TryParse(tags[i].Value, out parsedValue)) ? Convert.ToInt32(tags[i].Value) : 1;
					}
					else if (tags[i].Name.CompareTo("Genre") == 0)
					{
						insertCommand.Parameters["genre"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Year") == 0)
					{
						insertCommand.Parameters["original_date"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Descrition") == 0)
					{
						insertCommand.Parameters["comment"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Publisher") == 0)
					{
						insertCommand.Parameters["publisher"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Composer") == 0)
					{
						insertCommand.Parameters["composer"].Value = tags[i].Value;
					}
				}
		}

		/// <summary>
		/// Same mapping as the ID3v2 helper, applied to tags whose Chunk is "MP4"; AddFile uses it
		/// for .m4a, .mp4 and .aac.
		/// </summary>
		public void AddFileMP4Parameters(SQLiteCommand insertCommand, IList<Tag> tags)
		{
			for (int i = 0; i < tags.Count; i++)
				if (tags[i].Chunk.CompareTo("MP4") == 0)
				{
					if (tags[i].Name.CompareTo("Title") == 0)
					{
						insertCommand.Parameters["track_title"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Artist") == 0)
					{
						insertCommand.Parameters["artist"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Album") == 0)
					{
						insertCommand.Parameters["cd_title"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Comment") == 0)
						{
							if (tags[i].Value.Length > 0)
								insertCommand.Parameters["description"].Value = tags[i].Value;
						}
					else if (tags[i].Name.CompareTo("Track") == 0)
					{
						int parsedValue;
						insertCommand.Parameters["index"].Value = (Int32.TryParse(tags[i].Value, out parsedValue)) ? Convert.ToInt32(tags[i].Value) : 1;
					}
					else if (tags[i].Name.CompareTo("Genre") == 0)
					{
						insertCommand.Parameters["genre"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Year") == 0)
					{
						insertCommand.Parameters["original_date"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Descrition") == 0)
					{
						insertCommand.Parameters["comment"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Publisher") == 0)
					{
						insertCommand.Parameters["publisher"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Composer") == 0)
					{
						insertCommand.Parameters["composer"].Value = tags[i].Value;
					}
				}
		}

		/// <summary>
		/// Same mapping as the ID3v2 helper, applied to tags whose Chunk is "FLAC".
		/// </summary>
		public void AddFileFLACParameters(SQLiteCommand insertCommand, IList<Tag> tags)
		{
			for (int i = 0; i < tags.Count; i++)
				if (tags[i].Chunk.CompareTo("FLAC") == 0)
				{
					if (tags[i].Name.CompareTo("Title") == 0)
					{
						insertCommand.Parameters["track_title"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Artist") == 0)
					{
						insertCommand.Parameters["artist"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Album") == 0)
					{
						insertCommand.Parameters["cd_title"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Comment") == 0)
					{
						if (tags[i].Value.Length > 0)
							insertCommand.Parameters["description"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Track") == 0)
					{
						int parsedValue;
						insertCommand.Parameters["index"].Value = (Int32.TryParse(tags[i].Value, out parsedValue)) ? Convert.ToInt32(tags[i].Value) : 1;
					}
					else if (tags[i].Name.CompareTo("Genre") == 0)
					{
						insertCommand.Parameters["genre"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Year") == 0)
					{
						insertCommand.Parameters["original_date"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Descrition") == 0)
					{
						insertCommand.Parameters["comment"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Publisher") == 0)
					{
						insertCommand.Parameters["publisher"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Composer") == 0)
					{
						insertCommand.Parameters["composer"].Value = tags[i].Value;
					}
				}
		}

		/// <summary>
		/// ID3v2 tags embedded in WAVE or AIFF files (chunk "WAV.ID3v2" or "AIF.ID3v2") use the
		/// same mapping as the MP3 ID3v2 helper. Both the WAV and the AIFF branch of AddFile call
		/// it, and only when the matching parms flag is set.
		/// </summary>
		public void AddFileId3Parameters(SQLiteCommand insertCommand, IList<Tag> tags)
		{
			for (int i = 0; i < tags.Count; i++)
				if (tags[i].Chunk.CompareTo("WAV.ID3v2") == 0 ||
					tags[i].Chunk.CompareTo("AIF.ID3v2") == 0)
				{
					if (tags[i].Name.CompareTo("Title") == 0)
					{
						insertCommand.Parameters["track_title"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Artist") == 0)
					{
						insertCommand.Parameters["artist"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Album") == 0)
					{
						insertCommand.Parameters["cd_title"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Comment") == 0)
						{
							if (tags[i].Value.Length > 0)
								insertCommand.Parameters["description"].Value = tags[i].Value;
						}
					else if (tags[i].Name.CompareTo("Track") == 0)
					{
						int parsedValue;
						insertCommand.Parameters["index"].Value = (Int32.TryParse(tags[i].Value, out parsedValue)) ? Convert.ToInt32(tags[i].Value) : 1;
					}
					else if (tags[i].Name.CompareTo("Genre") == 0)
					{
						insertCommand.Parameters["genre"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Year") == 0)
					{
						insertCommand.Parameters["original_date"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Descrition") == 0)
					{
						insertCommand.Parameters["comment"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Publisher") == 0)
					{
						insertCommand.Parameters["publisher"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Composer") == 0)
					{
						insertCommand.Parameters["composer"].Value = tags[i].Value;
					}
				}
		}

		/// <summary>
		/// Walks the tokens in order and skips any token with no '=' or with a key under 4
		/// characters. The first token that qualifies decides the result. If its key, lower-cased,
		/// equals token either whole or without its first character, the text after '=' becomes the
		/// result and every later qualifying token is appended whole after a space. Otherwise the
		/// search stops and "" is returned. Example: ["sscene=12", "take=3"] with "scene" gives "12
		/// take=3", and with "take" gives "". token must already be lower case, because only the
		/// key side is lowered.
		/// </summary>
		private string ExtractSpacedToken(string[] tokens, string token)
		{
			bool flagFound = false;
			char[] delimiter = {'='};
			string returnValue = "";
			
			for(int i=0; i < tokens.Length; i++)
			{
				string[] ts = tokens[i].Split(delimiter);
				if (ts[0].Length >= 4)
				{
					string name = ts[0].Substring(1);
					if(ts.Length > 1)
					{
						if (flagFound == false)
						{
							// ts[1] is only the text between the first and second '=', so a value
							// that itself contains '=' is cut short.
							if(name.ToLower().CompareTo(token) == 0 || ts[0].ToLower().CompareTo(token) == 0)
							{
								flagFound = true;
								returnValue = ts[1];
							}
							else
								break;
						} else
							if(flagFound == true)
								returnValue += " " + tokens[i];
					}
				}
			}
			return returnValue;
		}

		/// <summary>
		/// Copies the BWF bext fields, then treats the last Description tag as key=value lines and
		/// fills scene, take, frame_rate (from speed), tape, comment (from note) and project_name
		/// from it.
		/// </summary>
		public void AddFileBextParameters(SQLiteCommand insertCommand, IList<Tag> tags)
		{
			string Description = "";
			int i;
			for (i = 0; i < tags.Count; i++)
				if (tags[i].Chunk.CompareTo("WAV.BEXT") == 0)
				{				
					if (tags[i].Name.CompareTo("Description") == 0)
					{
						// Description is kept so it can be parsed after the loop; only the last
						// Description tag in the list survives.
						Description = tags[i].Value;
						insertCommand.Parameters["description"].Value = Description;
					}
					else if (tags[i].Name.CompareTo("OriginationDate") == 0)
					{
						insertCommand.Parameters["original_date"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("OriginationTime") == 0)
					{
						// OriginationTime passes through Utils.TimeString before it is stored,
						// unlike the other fields, which are copied as text.
						insertCommand.Parameters["timecode"].Value = Utils.TimeString(tags[i].Value);
					}
					else if (tags[i].Name.CompareTo("Originator") == 0)
					{
						insertCommand.Parameters["originator"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("OriginatorReference") == 0)
					{
						insertCommand.Parameters["originator_ref"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("CodingHistory") == 0)
					{
						insertCommand.Parameters["coding_history"].Value = tags[i].Value;
					}
				}
			// With no description there is nothing to parse, and the fields copied above remain
			// bound.
			if (Description.Length == 0)
				return;

			int mode = 1;
			char[] crdelimiter = { '\n' };
			char[] spdelimiter = { ' ' };
			char[] dldelimiter = { '=' };
			string[] descriptionRows = Description.Split(crdelimiter);
			if (descriptionRows.Length == 0)
			{
				descriptionRows = Description.Split(spdelimiter);
				if (descriptionRows.Length == 0)
					return;
				else
				mode = 0;
			}
				
			
			string scene="", take="", speed="", tape="", note="", project="";
			if (mode == 1)
			{
				for (i = 0; i < descriptionRows.Length; i++)
				{
					// Each row needs an '=' and a key of at least 4 characters, and the key may
					// carry one leading character. For example "sTAKE=3" and "take=3" both set
					// take to "3", while "tk=3" is ignored.
					string[] ts = descriptionRows[i].Split(dldelimiter);
					if (ts.Length > 1 && ts[0].Length >= 4)
					{
						string name = ts[0].Substring(1);
						if (name.ToLower().CompareTo("scene") == 0 || ts[0].ToLower().CompareTo("scene") == 0)
						{
							scene = ts[1];
						}
						else if (name.ToLower().CompareTo("take") == 0 || ts[0].ToLower().CompareTo("take") == 0)
						{
							take = ts[1];
						}
						else if (name.ToLower().CompareTo("speed") == 0 || ts[0].ToLower().CompareTo("speed") == 0)
						{
							speed = ts[1];
						}
						else if (name.ToLower().CompareTo("tape") == 0 || ts[0].ToLower().CompareTo("tape") == 0)
						{
							tape = ts[1];
						}
						else if (name.ToLower().CompareTo("project") == 0 || ts[0].ToLower().CompareTo("project") == 0)
						{
							project = ts[1];
						}
						else if (name.ToLower().CompareTo("note") == 0 || ts[0].ToLower().CompareTo("note") == 0)
						{
							note = ts[1];
						}
					}
				}
			} else
			{
				scene = ExtractSpacedToken(descriptionRows, "scene");
				take = ExtractSpacedToken(descriptionRows, "take");
				speed = ExtractSpacedToken(descriptionRows, "speed");
				tape = ExtractSpacedToken(descriptionRows, "tape");
				note = ExtractSpacedToken(descriptionRows, "note");
				project = ExtractSpacedToken(descriptionRows, "project");
			}

			// Only non-empty results overwrite, so a column an earlier helper filled stays set
			// when the description lacks that key.
			if (scene.Length > 0)
				insertCommand.Parameters["scene"].Value = scene;
			if (take.Length > 0)
				insertCommand.Parameters["take"].Value = take;
			if (speed.Length > 0)
				insertCommand.Parameters["frame_rate"].Value = speed;
			if (tape.Length > 0)
				insertCommand.Parameters["tape"].Value = tape;
			if (note.Length > 0)
				insertCommand.Parameters["comment"].Value = note;
			if (project.Length > 0)
				insertCommand.Parameters["project_name"].Value = project;
		}

		/// <summary>
		/// Only the first Description in chunk "WAV.NMIX" is used; the method returns as soon as it
		/// has copied it.
		/// </summary>
		public void AddFileNmixParameters(SQLiteCommand insertCommand, IList<Tag> tags)
		{
			for (int i = 0; i < tags.Count; i++)
				if (tags[i].Chunk.CompareTo("WAV.NMIX") == 0)
				{
					if (tags[i].Name.CompareTo("Description") == 0)
					{
						insertCommand.Parameters["description"].Value = tags[i].Value;
						return;
					}
				}
		}

		/// <summary>
		/// Copies the same six fields as the bext helper, from chunk "WAV.IXML.BWF", but does not
		/// parse the description into scene or take values.
		/// </summary>
		public void AddFileIxmlParameters(SQLiteCommand insertCommand, IList<Tag> tags)
		{
			for (int i = 0; i < tags.Count; i++)
				if (tags[i].Chunk.CompareTo("WAV.IXML.BWF") == 0)
				{
					if (tags[i].Name.CompareTo("Description") == 0)
					{
						insertCommand.Parameters["description"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("OriginationDate") == 0)
					{
						insertCommand.Parameters["original_date"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("OriginationTime") == 0)
					{
						insertCommand.Parameters["timecode"].Value = Utils.TimeString(tags[i].Value);
					}
					else if (tags[i].Name.CompareTo("Originator") == 0)
					{
						insertCommand.Parameters["originator"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("OriginatorReference") == 0)
					{
						insertCommand.Parameters["originator_ref"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("CodingHistory") == 0)
					{
						insertCommand.Parameters["coding_history"].Value = tags[i].Value;
					}
				}
		}

		/// <summary>
		/// Accepts SNDM tags from both WAVE and AIFF files and maps thirteen tag names one-to-one
		/// onto columns. It runs last in both branches of AddFile, so its values win over earlier
		/// helpers for the same columns. An empty Description is copied as is here; the WAV branch
		/// later falls back to the file name, and the AIFF branch does so in the common tail.
		/// </summary>
		public void AddFileSndmParameters(SQLiteCommand insertCommand, IList<Tag> tags)
		{
			for (int i = 0; i < tags.Count; i++)
				if (tags[i].Chunk.CompareTo("WAV.SNDM") == 0 ||
					tags[i].Chunk.CompareTo("AIF.SNDM") == 0)
				{
					if (tags[i].Name.CompareTo("Artist") == 0)
					{
						insertCommand.Parameters["artist"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Category") == 0)
					{
						insertCommand.Parameters["category"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("CategoryShort") == 0)
					{
						insertCommand.Parameters["category_short"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Comment") == 0)
					{
						insertCommand.Parameters["comment"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Composer") == 0)
					{
						insertCommand.Parameters["composer"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Description") == 0)
					{
						insertCommand.Parameters["description"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Designer") == 0)
					{
						insertCommand.Parameters["designer"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Genre") == 0)
					{
						insertCommand.Parameters["genre"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Group") == 0)
					{
						insertCommand.Parameters["group"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Library") == 0)
					{
						insertCommand.Parameters["library"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("ProjectName") == 0)
					{
						insertCommand.Parameters["project_name"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("Publisher") == 0)
					{
						insertCommand.Parameters["publisher"].Value = tags[i].Value;
					}
					else if (tags[i].Name.CompareTo("CdTitle") == 0)
					{
						insertCommand.Parameters["cd_title"].Value = tags[i].Value;
					}
				}
		}
		#endregion AddFile helpers

		/// <summary>
		/// Inserts one row for the file, or one row per AXML region for WAVE files with several
		/// regions, and returns the affected-row count from ExecuteNonQuery. After a multi-region
		/// insert it returns 1. On any exception it adds the message to strErrors and returns 0.
		/// All rows are written through the single insertCommand, so parameter values bound for one
		/// region carry over to the next unless they are overwritten.
		/// </summary>
		public int AddFile(string fileName, IList<Tag> tags, Un4seen.Bass.BASS_CHANNELINFO info, insertParameters parms, StringCollection strErrors)
		{
			try
			{
				
				using (SQLiteCommand insertCommand = new SQLiteCommand(insertCommandText, dbConnection))
				{
					// Same order as the insert's column list (no id). The six integer columns are
					// bound as Int32 and everything else as String; SQLite's INTEGER affinity
					// turns numeric text bound to bitrate or timecode back into integers.
					string[] paramNames = new string[] { "folder", "filename", "description", "sample_rate",
	"path", "start", "length", "hide_me", "bitrate", "channels", "date_added", "type", "cd_title",
	"artist", "coding_history", "original_date", "originator_ref", "originator", "timecode",
	"category_short", "category", "index", "comment", "episode", "frame_rate", "group",
	"library", "location", "project_name", "rating", "tape", "scene", "snap_point", "take",
	"track_title","composer", "designer", "publisher", "genre" };
						
					
					string extension = System.IO.Path.GetExtension(fileName);
					string folder = System.IO.Path.GetDirectoryName(fileName);
					// Splitting the folder on backslashes gives category its last folder name, so
					// "D:\SFX\Doors" yields "Doors".
					string[] tokens = folder.Split(new char[] { '\\' });
					foreach (string s in paramNames)
					{
						if (s.CompareTo("hide_me") == 0 || s.CompareTo("channels") == 0 ||
							s.CompareTo("sample_rate") == 0 || s.CompareTo("index") == 0 ||
							s.CompareTo("rating") == 0 || s.CompareTo("snap_point") == 0)
							insertCommand.Parameters.Add(s, DbType.Int32);
						else
							insertCommand.Parameters.Add(s, DbType.String);
					}

					// A folder that starts with a backslash (a UNC share) is stored as is; any
					// other folder is passed through WindowMain.EncodePath first.
					if (folder.StartsWith("\\"))
						insertCommand.Parameters["folder"].Value = folder;
					else
						insertCommand.Parameters["folder"].Value = WindowMain.EncodePath(folder);
					insertCommand.Parameters["filename"].Value = Path.GetFileName(fileName);

					// Default description is the file name without extension. Helpers may replace
					// it, and an empty or blank result falls back to this value again before the
					// insert.
					insertCommand.Parameters["description"].Value = Path.GetFileNameWithoutExtension(fileName);

					insertCommand.Parameters["sample_rate"].Value = info.freq;

					// Builds a slash path with the second non-empty segment removed. If
					// GetNetworkPath returns "\\server\share\sfx\a.wav", the replacements give
					// "/Volumes/server/share/sfx/a.wav", and the loop drops "server" to leave
					// "/Volumes/share/sfx/a.wav".
					string path = Utils.GetNetworkPath(fileName).Replace("\\", "/").Replace("//", "/Volumes/");
					if (path.Length > 0)
					{
						char[] delimiter = { '/' };
						string[] ts = path.Split(delimiter);
						string s = "";
						int ii = 0;
						for (int i = 0; i < ts.Length; i++)
							if (ts[i].Length != 0)
							{
								if (ii == 1)
									ii++;
								else
								{
									s = s + "/" + ts[i];
									ii++;
								}
							}
						path = s;
					}

					insertCommand.Parameters["path"].Value = path;
					// Start "0" means the row covers the file from its beginning; the AXML code
					// below can bind a different start.
					insertCommand.Parameters["start"].Value = "0";
					// Lengths are written with two decimals in the invariant culture, so 3.14159
					// becomes "3.14" whatever the user's locale. UpdateStart and UpdateLength
					// callers need the same format for RemoveDuplicates to see equal rows as
					// equal.
					insertCommand.Parameters["length"].Value = parms.length.ToString("F2", CultureInfo.InvariantCulture);
					insertCommand.Parameters["hide_me"].Value = 0;
					insertCommand.Parameters["sample_rate"].Value = info.freq;
					insertCommand.Parameters["bitrate"].Value = info.origres;
					insertCommand.Parameters["channels"].Value = info.chans;
					// Invariant culture makes the stored date text independent of regional
					// settings.
					insertCommand.Parameters["date_added"].Value = DateTime.Now.ToString(CultureInfo.InvariantCulture);

					string typeString = stringWithChannelType((int)info.ctype);
					// The flags are applied in order, so FLAC wins over MP4, MP4 over WMA, and any
					// of them over the BASS-derived name.
					typeString = parms.isWMA ? "Windows Media Audio" : typeString;
					typeString = parms.isMP4 ? "AAC Audio" : typeString;
					typeString = parms.isFLAC ? "FLAC Loseless Audio" : typeString;
					insertCommand.Parameters["type"].Value = typeString;
					insertCommand.Parameters["snap_point"].Value = 0;
					insertCommand.Parameters["index"].Value = 1;
					insertCommand.Parameters["rating"].Value = 3;
					// The folder string always contains at least one segment after Split, so
					// tokens is never empty here.
					insertCommand.Parameters["category"].Value = (tokens.Length == 0 ? "" : tokens[tokens.Length - 1]);

					// WAVE and BWF files bind tags in a fixed order (ID3, bext, NMIX, iXML, SNDM);
					// each helper overwrites columns set by the ones before it. Unlike the other
					// formats, this branch returns from inside the branch.
					if (extension.ToLower().CompareTo(".wav") == 0 || (extension.ToLower().CompareTo(".bwf") == 0))
					{
						if(parms.isWAVId3)
							AddFileId3Parameters(insertCommand, tags);
						else
							insertCommand.Parameters["track_title"].Value = "";
						if (parms.isBext)
						{
							AddFileBextParameters(insertCommand, tags);
						}
						if (parms.isNmix)
						{
							AddFileNmixParameters(insertCommand, tags);
						}
						// The iXML helper also runs when there is no bext chunk; it only matches
						// "WAV.IXML.BWF" tags, so a file without them is not changed.
						if (parms.isIxml || !parms.isBext)
						{
							AddFileIxmlParameters(insertCommand, tags);
						}
						if (parms.isSNDM)
						{
							AddFileSndmParameters(insertCommand, tags);
						}

						// Trims the description, and if it ends up empty uses the file name
						// instead. Otherwise every literal "Description" in it is replaced by the
						// file name, so "Description" in door01.wav becomes "door01".
						string desc = (string)insertCommand.Parameters["description"].Value;
						desc = desc.Trim();
						if (desc.Length == 0)
							desc = Path.GetFileNameWithoutExtension(fileName);
						else
							desc = desc.Replace("Description", Path.GetFileNameWithoutExtension(fileName));
						insertCommand.Parameters["description"].Value = desc;



						// countAxmlIndexes decides between one row whose start and length come
						// from AXML and several rows, one per AXML Time tag.
						if (parms.countAxmlIndexes > 0)
						{
							if(parms.countAxmlIndexes == 1) // 1 biblioteka
							{
								double start=0, length=0;
								// Start must come before Time in the tag list for the clipping
								// below to use it; a Description tag here replaces the cleaned
								// description without trimming it.
								for (int i = 0; i < tags.Count; i ++)
								{
									if(tags[i].Chunk.CompareTo("WAV.AXML") == 0)
									{
										if(tags[i].Name.CompareTo("Description") == 0)
										{
											insertCommand.Parameters["description"].Value = tags[i].Value;
										} 
										else if (tags[i].Name.CompareTo("Start") == 0)
										{
											start = Utils.TimeString(tags[i].Value);
											if(start < 0.0)
												start = 0.0;
										} 
										else if (tags[i].Name.CompareTo("Time") == 0)
										{
											length = Utils.TimeString(tags[i].Value);
											if(length < 0.0)
											{
												strErrors.Add("DBController.Add: " + fileName + " wrong AXML time = " + tags[i].Value);
												length = 0.0;
											}
											// Clips the region to the file. With parms.length
											// 10.0, Start 2.5 and Time 9.0, the end 11.5 is past
											// 10.0, so length becomes 7.5 and the row stores
											// "2.50" and "7.50".
											if(start + length > parms.length)
												length = parms.length - start;
										}
									}
								}
								// A zero start and zero length means the AXML chunk gave no usable
								// region, so it is logged and the row covers the whole file.
								if (start == 0 && length == 0)
								{
									Utils.LogWrite(LogEventType.Error, string.Format("Wrong AXML chunk {0}", fileName));
									length = parms.length;
								}

								insertCommand.Parameters["index"].Value = 1;
								// A region that starts at 0 and is within 0.05 of the file length
								// is stored as the whole file, with start "0" and the file's own
								// rounded length.
								if(start == 0 && Math.Abs(length - parms.length) <= 0.05f)
								{
									insertCommand.Parameters["start"].Value = "0";
									insertCommand.Parameters["length"].Value = (Math.Round(parms.length, 2)).ToString("F2", CultureInfo.InvariantCulture);
								}
								else
								{
									insertCommand.Parameters["start"].Value = (Math.Round(start, 2)).ToString("F2", CultureInfo.InvariantCulture);
									insertCommand.Parameters["length"].Value = (Math.Round(length, 2)).ToString("F2", CultureInfo.InvariantCulture);
								}
								
								int success = insertCommand.ExecuteNonQuery();
								if (success == 0)
									return success;
							} else
							{ // multilibrary
								// Each Time tag inserts a row with the next index (1, 2, 3 and so
								// on). After each row, startls moves to the end of that region, so
								// a region without its own Start tag begins where the previous one
								// ended. For example, Time tags 3.0 and 4.0 after one Start of 0
								// give rows (1, "0.00", "3.00") and (2, "3.00", "4.00").
								double startls = 0.0;
								int counter = 1;
								for (int i = 0; i < tags.Count; i++)
								{
									if (tags[i].Chunk.CompareTo("WAV.AXML") == 0)
									{
										if (tags[i].Name.CompareTo("Description") == 0)
										{
											insertCommand.Parameters["description"].Value = tags[i].Value;
										}
										else if (tags[i].Name.CompareTo("Start") == 0)
										{
											startls = Utils.TimeString(tags[i].Value);
											if (startls < 0.0)
												startls = 0.0;
										}
										else if (tags[i].Name.CompareTo("Time") == 0)
										{
											double lengthls = Utils.TimeString(tags[i].Value);
											if (lengthls < 0.0)
											{
												strErrors.Add("DBController.Add: " + fileName + " wrong AXML time = " + tags[i].Value);
												lengthls = 0.0;
											}
											if (startls + lengthls > parms.length)
												lengthls = parms.length - startls;

											insertCommand.Parameters["index"].Value = counter;
											counter ++;
											insertCommand.Parameters["start"].Value = (Math.Round(startls, 2)).ToString("F2", CultureInfo.InvariantCulture);
											insertCommand.Parameters["length"].Value = (Math.Round(lengthls, 2)).ToString("F2", CultureInfo.InvariantCulture);
											
											// Stops at the first insert that affects no row and
											// returns 0; rows already inserted stay in the table.
											int success = insertCommand.ExecuteNonQuery();
											if (success == 0)
												return success;

											startls = startls + lengthls;
										}
									}
								}
							}
							return 1;
						}
						else
						{
							// Without AXML regions, one row is inserted with the start and length
							// bound earlier.
							return insertCommand.ExecuteNonQuery();
						}
					}
					else if (extension.ToLower().CompareTo(".mp3") == 0)
					{
						// ID3v2 runs after ID3v1, so its values take precedence.
						AddFileMP3ID3v1Parameters(insertCommand, tags);
						AddFileMP3ID3v2Parameters(insertCommand, tags);
					}
					else if (extension.ToLower().CompareTo(".ogg") == 0)
					{
						AddFileOggParameters(insertCommand, tags);
					}
					else if (extension.ToLower().CompareTo(".aif") == 0 ||
						extension.ToLower().CompareTo(".aiff") == 0)
					{
						if (parms.isAifID3)
							AddFileId3Parameters(insertCommand, tags);
						else
							insertCommand.Parameters["track_title"].Value = "";

						// The AIFF text-chunk helper runs only when at least one of the NAME,
						// AUTH, APPL or ANNO flags is set.
						if (parms.isAnno || parms.isAppl || parms.isAuth || parms.isName)
						{
							AddFileAifParameters(insertCommand, tags);
						}
						if (parms.isSNDM)
						{
							AddFileSndmParameters(insertCommand, tags);
						}
					}
					else if(extension.ToLower().CompareTo(".wma") == 0 ||
						extension.ToLower().CompareTo(".wmv") == 0)
					{
						AddFileWmaParameters(insertCommand, tags);
					}
					else if (extension.ToLower().CompareTo(".m4a") == 0 ||
						extension.ToLower().CompareTo(".mp4") == 0 ||
						extension.ToLower().CompareTo(".aac") == 0)
					{
						AddFileMP4Parameters(insertCommand, tags);
					}
					else if (extension.ToLower().CompareTo(".flac") == 0)
					{
						AddFileFLACParameters(insertCommand, tags);
					}

					// Common tail for the non-WAVE formats: a blank description left by a helper
					// falls back to the file name, but, unlike the WAV branch, a non-blank one is
					// not trimmed.
					string desc2 = (string)insertCommand.Parameters["description"].Value;
					desc2 = desc2.Trim();
					if (desc2.Length == 0)
						insertCommand.Parameters["description"].Value = Path.GetFileNameWithoutExtension(fileName);

					int sss = insertCommand.ExecuteNonQuery();
					return sss;
				}
			}
			catch (Exception e)
			{
				// Any failure, including a failed connection or a bad cast, is recorded in
				// strErrors rather than thrown, and 0 tells the caller nothing was added.
				strErrors.Add("DBController.Add: " + fileName + " " + e.Message);
				return 0;
			}
		}

		/// <summary>
		/// Clears the path, connection string and connection only after Close succeeds; if Close
		/// throws, the error is shown and all three keep their values.
		/// </summary>
		public virtual void Close()
		{
			if (dbConnection != null)
			{
				try
				{
					dbConnection.Close();
					dbPath = "";
					dbConnectionString = "";
					dbConnection = null;
				}
				catch (Exception ex)
				{
					WindowMain.ShowError("DatabaseController",
						"Couldn't close database", ex.Message);
				}
			}
		}

		/// <summary>
		/// Dispose only delegates to Close, so a controller can be reopened after disposal with
		/// Open or Create.
		/// </summary>
		public void Dispose()
		{
			Close();
		}

		/// <summary>
		/// Closes any current connection, deletes an existing file at Path, and creates a new
		/// database with the sound table. On failure it logs the error and returns false, possibly
		/// leaving dbConnection set to the connection that failed.
		/// </summary>
		public bool Create(string Path)
		{
			Close();
			try
			{
				// The existing file is deleted before the new one is opened, so an existing
				// database at this path loses all its rows.
				if (System.IO.File.Exists(Path))
					System.IO.File.Delete(Path);
				// The connection string is built from the path alone, so Create uses no other
				// connection settings that Open might have been given.
				dbConnectionString = string.Format("Data Source={0}", Path);
				dbConnection = new SQLiteConnection(dbConnectionString);
				dbPath = Path;
				dbConnection.Open();

				using (SQLiteCommand command = new SQLiteCommand())
				{
					command.Connection = dbConnection;
					command.CommandText = createCommandTex;
					command.ExecuteNonQuery();
				}
			}
			catch (Exception e)
			{
				Utils.LogWrite(LogEventType.Error, string.Format("DatabaseController: Couldn't create database {0}\n{1}", Path, e.Message));
				return false;
			}
			return true;
		}


		public int CreateIndex(string[] sFields)
		{
			string s = "";
			if (s.CompareTo(String.Join(",", sFields).ToLower()) == 0)
				return 0;
			s = String.Join(",", sFields).ToLower();

			string cols = " id, folder, filename, description, sample_rate, " +
	" path, start, length, hide_me, bitrate, channels, date_added, type, cd_title, " +
	" artist, coding_history, original_date, originator_ref, originator, timecode, " +
	" category_short, category, [index], comment, episode, frame_rate, [group], " +
	" library, location, project_name, rating, tape, scene, snap_point, take, " +
	" track_title,composer,designer,publisher, genre ";


			try
			{
				SQLiteConnection connection = dbConnection;
				SQLiteCommand command = connection.CreateCommand();
				return 0;
			}
			catch (Exception ex)
			{
				WindowMain.ShowError("DBController.CreateIndex",
					"couldn't CreateIndex (sFields=" + String.Join(",", sFields) + ")", ex.Message);
				return 0;
			}
		}

		/// <summary>
		/// Returns the number of rows changed: 0 for an id with no row, and also 0 after a reported
		/// error.
		/// </summary>
		public int UpdateDescription(int Id, string Description)
		{
			try
			{
				using (SQLiteCommand command = new SQLiteCommand(updateDescriptionCommandText, dbConnection))
				{
					command.Parameters.Add("id", DbType.Int32);
					command.Parameters.Add("description", DbType.String);
					command.Parameters["id"].Value = Id;
					command.Parameters["description"].Value = Description;
					return command.ExecuteNonQuery();
				}
			}
			catch (Exception ex)
			{
				WindowMain.ShowError("DBController.UpdateDescription",
					"couldn't update record (id=" +
					Id.ToString() + ")", ex.Message);
				return 0;
			}
		}

		/// <summary>
		/// Returns 1 when the row existed and 0 when it didn't or the delete failed.
		/// </summary>
		public int Delete(int Id)
		{
			try
			{
				using (SQLiteCommand command = new SQLiteCommand(deleteCommandText, dbConnection))
				{
					command.Parameters.Add("id", DbType.Int32);
					command.Parameters["id"].Value = Id;
					return command.ExecuteNonQuery();
				}
			}
			catch (Exception ex)
			{
				WindowMain.ShowError("DBController.Delete",
					"couldn't delete record (id=" +
					Id.ToString() + ")", ex.Message);
				return 0;
			}
		}

		/// <summary>
		/// Deletes the first count ids in one statement. count must be at least 1 and no more than
		/// Ids.Length; later entries are ignored. The ids are integers, so formatting them into the
		/// SQL text adds only digits and minus signs. For example, count 3 with {4, 9, 12} gives
		/// "DELETE FROM sound WHERE id IN(4, 9, 12);".
		/// </summary>
		public int Delete(int count, int[] Ids)
		{
			string batchCommand = deleteBatchCommandText;

			for(int i=0; i < count; i++)
				batchCommand += (i == count - 1) ? Ids[i].ToString() + ");" : Ids[i].ToString() + ", ";

			try
			{
				using (SQLiteCommand command = new SQLiteCommand(batchCommand, dbConnection))
				{
					return command.ExecuteNonQuery();
				}
			}
			catch (Exception ex)
			{
				WindowMain.ShowError("DBController.Delete",
					"couldn't delete records", ex.Message);
				return 0;
			}
		}

		/// <summary>
		/// Returns the number of rows deleted; see removeDuplicatesCommandText for which columns
		/// make rows equal.
		/// </summary>
		public int RemoveDuplicates()
		{
			try
			{
				using (SQLiteCommand command = new SQLiteCommand(
					removeDuplicatesCommandText, dbConnection))
				{
					return command.ExecuteNonQuery();
				}
			}
			catch (Exception ex)
			{
				WindowMain.ShowError("DBController.RemoveDuplicates",
					"couldn't remove duplicates", ex.Message);
				return 0;
			}
		}

		/// <summary>
		/// Only the file-name part of name is stored, length uses the same two-decimal invariant
		/// format as AddFile, and type becomes 'WAVE'.
		/// </summary>
		public int UpdateFilename(int Id, string name, double length, int channels)
		{
			try
			{
				using (SQLiteCommand command = new SQLiteCommand(updateFilenameCommandText, dbConnection))
				{
					command.Parameters.Add("id", DbType.Int32);
					command.Parameters.Add("channels", DbType.Int32);
					command.Parameters.Add("length", DbType.String);
					command.Parameters.Add("filename", DbType.String);
					command.Parameters["id"].Value = Id;
					command.Parameters["length"].Value = length.ToString("F2", CultureInfo.InvariantCulture);
					command.Parameters["channels"].Value = channels;
					command.Parameters["filename"].Value = Path.GetFileName(name);
					return command.ExecuteNonQuery();
				}
			}
			catch (Exception ex)
			{
				WindowMain.ShowError("DBController.UpdateFilename",
					"couldn't update record (id=" +
					Id.ToString() + ")", ex.Message);
				return 0;
			}
		}

		/// <summary>
		/// Sets hide_me to 1 on every row where the column equals value, and returns the number of
		/// rows changed. The command text is built before validation but runs only after it. Names
		/// outside columnNames, and start and length, return 0, the same result as no match. For
		/// example, field "group" gives "UPDATE sound SET hide_me=1 WHERE [group]=:group;".
		/// </summary>
		public int HideEntitiesWith(string field, string value)
		{
			string fieldName = (field.CompareTo("index") == 0 || field.CompareTo("group") == 0) ? string.Format("[{0}]", field) : field;

			string text = string.Format(hideContextMenuCommandText, fieldName, field);
			try
			{
				using (SQLiteCommand command = new SQLiteCommand(text, dbConnection))
				{
					if (!IsColumnName(field))
						return 0;

					if(field.CompareTo("start") == 0 ||
						field.CompareTo("length") == 0)
						return 0;
					
					// The parameter's DbType follows the column, as in AddFile, so text such as
					// "3" is bound as an integer for rating.
					if (field.CompareTo("hide_me") == 0 || field.CompareTo("channels") == 0 ||
						field.CompareTo("sample_rate") == 0 || field.CompareTo("index") == 0 ||
						field.CompareTo("rating") == 0 || field.CompareTo("snap_point") == 0)
						command.Parameters.Add(field, DbType.Int32);
					else
						command.Parameters.Add(field, DbType.String);
					command.Parameters[field].Value = value;

					return command.ExecuteNonQuery();
				}
			}
			catch (Exception ex)
			{
				WindowMain.ShowError("DBController.HideEntitiesWith", ex.Message);
				return 0;
			}
		}

		/// <summary>
		/// Same validation and binding as HideEntitiesWith, but sets hide_me back to 0 on the
		/// matching rows.
		/// </summary>
		public int ShowEntitiesWith(string field, string value)
		{
			string fieldName = (field.CompareTo("index") == 0 || field.CompareTo("group") == 0) ? string.Format("[{0}]", field) : field;

			string text = string.Format(showContextMenuCommandText, fieldName, field);
			try
			{
				using (SQLiteCommand command = new SQLiteCommand(text, dbConnection))
				{
					if (!IsColumnName(field))
						return 0;

					if (field.CompareTo("start") == 0 ||
						field.CompareTo("length") == 0)
						return 0;

					if (field.CompareTo("hide_me") == 0 || field.CompareTo("channels") == 0 ||
						field.CompareTo("sample_rate") == 0 || field.CompareTo("index") == 0 ||
						field.CompareTo("rating") == 0 || field.CompareTo("snap_point") == 0)
						command.Parameters.Add(field, DbType.Int32);
					else
						command.Parameters.Add(field, DbType.String);
					command.Parameters[field].Value = value;

					return command.ExecuteNonQuery();
				}
			}
			catch (Exception ex)
			{
				WindowMain.ShowError("DBController.ShowEntitiesWith", ex.Message);
				return 0;
			}
		}

		/// <summary>
		/// Same validation and binding as HideEntitiesWith, but deletes every matching row, so a
		/// common value such as a category can remove many rows at once.
		/// </summary>
		public int RemoveEntitiesWith(string field, string value)
		{
			string fieldName = (field.CompareTo("index") == 0 || field.CompareTo("group") == 0) ? string.Format("[{0}]", field) : field;

			string text = string.Format(deleteContextMenuCommandText, fieldName, field);
			try
			{
				using (SQLiteCommand command = new SQLiteCommand(text, dbConnection))
				{
					if (!IsColumnName(field))
						return 0;

					if (field.CompareTo("start") == 0 ||
						field.CompareTo("length") == 0)
						return 0;

					if (field.CompareTo("hide_me") == 0 || field.CompareTo("channels") == 0 ||
						field.CompareTo("sample_rate") == 0 || field.CompareTo("index") == 0 ||
						field.CompareTo("rating") == 0 || field.CompareTo("snap_point") == 0)
						command.Parameters.Add(field, DbType.Int32);
					else
						command.Parameters.Add(field, DbType.String);
					command.Parameters[field].Value = value;

					return command.ExecuteNonQuery();
				}
			}
			catch (Exception ex)
			{
				WindowMain.ShowError("DBController.RemoveEntitiesWith", ex.Message);
				return 0;
			}
		}

		/// <summary>
		/// Binds id as text. Because id is an INTEGER column, SQLite converts numeric text such as
		/// "5" before comparing. If no row matches, ExecuteScalar yields null, ToString throws, and
		/// the catch shows an error and returns "".
		/// </summary>
		public string GetFolderById(string id)
		{
			string text = string.Format(folderSelectCommand, ":id");
			string folder = "";
			try
			{
				using (SQLiteCommand command = new SQLiteCommand(text, dbConnection))
				{
					command.Parameters.AddWithValue("id", id);
					folder = command.ExecuteScalar().ToString();
				}
			}
			catch (Exception ex)
			{
				WindowMain.ShowError("DBController.GetFolderById", ex.Message);
				return "";
			}
			return folder;
		}

		/// <summary>
		/// Start is stored verbatim, so callers should pass AddFile's two-decimal invariant form
		/// (such as "2.50"); RemoveDuplicates compares start as text and "2.5" would not equal
		/// "2.50".
		/// </summary>
		public int UpdateStart(int Id, string Start)
		{
			try
			{
				using (SQLiteCommand command = new SQLiteCommand(updateStartCommandText, dbConnection))
				{
					command.Parameters.Add("id", DbType.Int32);
					command.Parameters.Add("start", DbType.String);
					command.Parameters["id"].Value = Id;
					command.Parameters["start"].Value = Start;
					return command.ExecuteNonQuery();
				}
			}
			catch (Exception ex)
			{
				WindowMain.ShowError("DBController.UpdateStart",
					"couldn't update record (id=" +
					Id.ToString() + ")", ex.Message);
				return 0;
			}
		}

		/// <summary>
		/// The same formatting rule as UpdateStart applies to Length, since length is also grouped
		/// on as text by RemoveDuplicates.
		/// </summary>
		public int UpdateLength(int Id, string Length)
		{
			try
			{
				using (SQLiteCommand command = new SQLiteCommand(updateLengthCommandText, dbConnection))
				{
					command.Parameters.Add("id", DbType.Int32);
					command.Parameters.Add("length", DbType.String);
					command.Parameters["id"].Value = Id;
					command.Parameters["length"].Value = Length;
					return command.ExecuteNonQuery();
				}
			}
			catch (Exception ex)
			{
				WindowMain.ShowError("DBController.UpdateLength",
					"couldn't update record (id=" +
					Id.ToString() + ")", ex.Message);
				return 0;
			}
		}

		/// <summary>
		/// For an id with no row, ExecuteScalar yields null, the ToString call throws, and the
		/// catch shows an error and returns "".
		/// </summary>
		public string SelectStart(int Id)
		{
			try
			{
				using (SQLiteCommand command = new SQLiteCommand(SelectStartCommandText, dbConnection))
				{
					command.Parameters.Add("id", DbType.Int32);
					command.Parameters["id"].Value = Id;
					return command.ExecuteScalar().ToString();
				}
			}
			catch (Exception ex)
			{
				WindowMain.ShowError("DBController.SelectStart",
					"couldn't select record (id=" +
					Id.ToString() + ")", ex.Message);
				return "";
			}
		}

		/// <summary>
		/// Behaves like SelectStart for missing ids, returning "" after showing an error.
		/// </summary>
		public string SelectLength(int Id)
		{
			try
			{
				using (SQLiteCommand command = new SQLiteCommand(SelectLengthCommandText, dbConnection))
				{
					command.Parameters.Add("id", DbType.Int32);
					command.Parameters["id"].Value = Id;
					return command.ExecuteScalar().ToString();
				}
			}
			catch (Exception ex)
			{
				WindowMain.ShowError("DBController.SelectLength",
					"couldn't select record (id=" +
					Id.ToString() + ")", ex.Message);
				return "";
			}
		}

		/// <summary>
		/// Returns the distinct non-empty values of one column, sorted with the default string
		/// comparer. Exceptions from the query are not caught here and reach the caller.
		/// </summary>
		public List<string> GetUnique(string field)
		{
			List<string> stringList = new List<string>();

			switch (field.ToLower())
			{
				// These pseudo-field names are not columns, so they get an empty list without a
				// query.
				case "": return stringList;
				case "all": return stringList;
				case "description+filename": return stringList;
				case "description+filename+folder": return stringList;
				case "description+filename+category": return stringList;
				default: break;
			}

			// Display names with spaces map to column names, as in "sample rate" to "sample_rate";
			// the result must still pass IsColumnName before it goes into the SQL text.
			field = field.Replace(" ", "_");
			if (!IsColumnName(field))
				return stringList;

			Dictionary<string, string> mydict = new Dictionary<string, string>();
			string cmd = "SELECT [" + field.ToString() + "] FROM sound";
			using (SQLiteCommand fmd = new SQLiteCommand(cmd, dbConnection))
			{
				using (SQLiteDataReader rdr = fmd.ExecuteReader())
				{
					while (rdr.Read())
					{
						// A NULL value reads as DBNull, whose ToString is empty, so NULLs are
						// skipped together with empty strings; the dictionary keys remove repeats.
						string s = rdr[0].ToString();
						if (s.Length > 0)
							if (!mydict.ContainsKey(s))
								mydict.Add(s, "");
					}
				}
			}
			stringList = new List<string>(mydict.Keys);
			stringList.Sort();

			return stringList;
		}

		#endregion Attributes
	}
}
