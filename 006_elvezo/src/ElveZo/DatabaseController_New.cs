/*
 * Maintains the sound table of a sound library. It opens a connection, creates a fresh database
 * file, inserts one row per audio file (or several for WAV files with multiple regions) and
 * updates, hides, deletes or lists rows. AddFile drives the insert: it builds one command with a
 * parameter per column and fills defaults from the file path and the BASS channel info. Per-format
 * tag readers then overwrite fields in a fixed order before the command runs. Commands come from
 * clsGetConnection.GetCommand and are attached to the shared dbConnection, so most methods expect
 * Open to have succeeded. Most of them catch errors, report them and return 0 or an empty value.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.SQLite;
using System.Data.Common;
using System.Linq;
using ElveZo.Chunks;
using System.Globalization;
using Un4seen.Bass;
using System.Windows;

namespace ElveZo
{
    /// <summary>
    /// Holds at most one connection at a time in dbConnection. Dispose only calls Close, so a using
    /// block ends the connection but leaves the object usable again through Open.
    /// </summary>
    public class DatabaseController_New:IDisposable
    {
         /// <summary>
         /// Set by Open and cleared by Close. Every command built in this class is attached to it.
         /// A null or closed value makes isConnected false, so the next Open fetches a fresh
         /// connection.
         /// </summary>
         public DbConnection dbConnection { get; set; }
        public const int INSERT_BATCH_SIZE = 100;
        /// <summary>
        /// Reads every column of one row. The id is bound through the :id named parameter.
        /// </summary>
        public const string selectCommandText = "SELECT " +
            " id, folder, filename, description, sample_rate, " +
            " path, start, length, hide_me, bitrate, channels, date_added, type, cd_title, " +
            " artist, coding_history, original_date, originator_ref, originator, timecode, " +
            " category_short, category, [index], comment, episode, frame_rate, [group], " +
            " library, location, project_name, rating, tape, scene, snap_point, take, " +
            " track_title,composer,designer,publisher, genre FROM " +
            " sound WHERE " +
            " id=:id;";

        /// <summary>
        /// Reads only the start text of the row whose id is bound to :id.
        /// </summary>
        public const string SelectStartCommandText = "SELECT " +
            " start FROM " +
            " sound WHERE " +
            " id=:id;";

        /// <summary>
        /// Reads only the length text of the row whose id is bound to :id.
        /// </summary>
        public const string SelectLengthCommandText = "SELECT " +
            " length FROM " +
            " sound WHERE " +
            " id=:id;";

        /// <summary>
        /// Rewrites every column except id and folder for the row matching :id. Each parameter name
        /// equals its column name, with index and group bracketed on the column side.
        /// </summary>
        public const string updateCommandText = "UPDATE " +
            "sound SET " +
            " filename=:filename, description=:description, sample_rate=:sample_rate, path=:path, start=:start, length=:length, hide_me=:hide_me, bitrate=:bitrate, channels=:channels, date_added=:date_added, type=:type, cd_title=:cd_title, artist=:artist, coding_history=:coding_history, original_date=:original_date, originator_ref=:originator_ref, originator=:originator, timecode=:timecode, category_short=:category_short, category=:category, [index]=:index, comment=:comment, episode=:episode, frame_rate=:frame_rate, [group]=:group, library=:library, location=:location, project_name=:project_name, rating=:rating, tape=:tape, scene=:scene, snap_point=:snap_point, take=:take, track_title=:track_title, composer=:composer, designer=:designer, publisher=:publisher, genre=:genre WHERE " +
            " id=:id;";

        /// <summary>
        /// Uses two positional placeholders, so the description must be bound first and the id
        /// second, as UpdateDescription does.
        /// </summary>
        public const string updateDescriptionCommandText = "UPDATE " +
            "sound SET " +
            " description=? WHERE " +
            " id=?;";

        /// <summary>
        /// Used by UpdateFilename. Besides the new name, length and channel count, it sets type to
        /// the literal WAVE.
        /// </summary>
        public const string updateFilenameCommandText = "UPDATE " +
            "sound SET " +
            " filename=:filename, " +
            " length=:length, " +
            " channels=:channels, " +
            " type='WAVE' WHERE " +
            " id=:id;";

        /// <summary>
        /// Replaces only the start text of one row.
        /// </summary>
        public const string updateStartCommandText = "UPDATE " +
            "sound SET " +
            " start=:start WHERE " +
            " id=:id;";

        /// <summary>
        /// Replaces only the length text of one row.
        /// </summary>
        public const string updateLengthCommandText = "UPDATE " +
            "sound SET " +
            " length=:length WHERE " +
            " id=:id;";

        /// <summary>
        /// Omits id, so SQLite assigns it through the INTEGER PRIMARY KEY. The placeholders follow
        /// this column list, and AddFile adds its parameters in the same column order.
        /// </summary>
        public const string  insertCommandText= "INSERT INTO sound (folder," +
            " filename, description, sample_rate, " +
            " path, start, length, hide_me, bitrate, channels, date_added, type, cd_title, " +
            " artist, coding_history, original_date, originator_ref, originator, timecode, " +
            " category_short, category, [index], comment, episode, frame_rate, [group], " +
            " library, location, project_name, rating, tape, scene, snap_point, take, " +
            " track_title,composer,designer,publisher, genre) VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?); "; 

        /// <summary>
        /// Deletes the single row bound to :id.
        /// </summary>
        public const string deleteCommandText = "DELETE FROM " +
            "sound WHERE " +
            "id=:id;";

        /// <summary>
        /// Prefix only. Delete(count, Ids) appends the comma-separated ids and the closing ");".
        /// </summary>
        public const string deleteBatchCommandText = "DELETE FROM " +
            "sound WHERE " +
            "id IN(";

        /// <summary>
        /// AddFile fills every NOT NULL column that has no default: path, filename, description,
        /// start, length, hide_me, bitrate, channels, date_added, sample_rate and folder. start and
        /// length are TEXT and hold two-decimal strings. index and group are quoted because they
        /// are SQL keywords.
        /// </summary>
        public const string createCommandTex = "CREATE TABLE sound (id INTEGER PRIMARY KEY, path TEXT NOT NULL, filename TEXT NOT NULL, description TEXT NOT NULL, start TEXT NOT NULL, length TEXT NOT NULL, hide_me INTEGER NOT NULL, bitrate INTEGER NOT NULL, channels INTEGER NOT NULL, date_added TEXT NOT NULL, sample_rate INTEGER NOT NULL, type TEXT, cd_title TEXT, artist TEXT, coding_history TEXT, original_date TEXT, originator_ref TEXT, originator TEXT, timecode INTEGER, category_short TEXT, category TEXT, \"index\" INTEGER NOT NULL DEFAULT 1, comment TEXT, episode TEXT, frame_rate TEXT, \"group\" TEXT, library TEXT, location TEXT, project_name TEXT, rating INTEGER NOT NULL DEFAULT 3, tape TEXT, scene TEXT, snap_point INTEGER NOT NULL DEFAULT 0, take TEXT, track_title TEXT, composer TEXT, designer TEXT, publisher TEXT, folder TEXT NOT NULL, genre TEXT)";

        /// <summary>
        /// Same columns as sound, but id is a plain INTEGER rather than the primary key, so ids in
        /// this table are neither assigned automatically nor kept unique.
        /// </summary>
        public const string createTempCommandTex = "CREATE TABLE sound_temp (id INTEGER , path TEXT NOT NULL, filename TEXT NOT NULL, description TEXT NOT NULL, start TEXT NOT NULL, length TEXT NOT NULL, hide_me INTEGER NOT NULL, bitrate INTEGER NOT NULL, channels INTEGER NOT NULL, date_added TEXT NOT NULL, sample_rate INTEGER NOT NULL, type TEXT, cd_title TEXT, artist TEXT, coding_history TEXT, original_date TEXT, originator_ref TEXT, originator TEXT, timecode INTEGER, category_short TEXT, category TEXT, \"index\" INTEGER NOT NULL DEFAULT 1, comment TEXT, episode TEXT, frame_rate TEXT, \"group\" TEXT, library TEXT, location TEXT, project_name TEXT, rating INTEGER NOT NULL DEFAULT 3, tape TEXT, scene TEXT, snap_point INTEGER NOT NULL DEFAULT 0, take TEXT, track_title TEXT, composer TEXT, designer TEXT, publisher TEXT, folder TEXT NOT NULL, genre TEXT)";

        /// <summary>
        /// Groups rows by every column except id, description, date_added, coding_history and
        /// snap_point, and keeps only the highest id in each group. For example, a file added twice
        /// as ids 5 and 9 with identical metadata loses row 5. GROUP BY puts NULLs together, so two
        /// rows with a NULL artist still count as equal.
        /// </summary>
        public const string removeDuplicatesCommandText = "DELETE FROM sound " +
            "WHERE id NOT IN " +
            "(SELECT " +
                " MAX(id) FROM " +
                " sound GROUP BY " +
                " folder, filename, sample_rate, " +
                " path, start, length, hide_me, bitrate, channels, type, cd_title, " +
                " artist, original_date, originator_ref, originator, timecode, " +
                " category_short, category, [index], comment, episode, frame_rate, [group], " +
                " library, location, project_name, rating, tape, scene, take, " +
                " track_title,composer,designer,publisher, genre)";


        /// <summary>
        /// {0} is the column as written in SQL (bracketed for index and group) and {1} is the bare
        /// parameter name, so index gives WHERE [index]=:index.
        /// </summary>
        public const string hideContextMenuCommandText = "UPDATE " +
            "sound SET " +
            " hide_me=1 WHERE " +
            " {0}=:{1};";

        /// <summary>
        /// Same placeholders as the hide template, but clears hide_me instead of setting it.
        /// </summary>
        public const string showContextMenuCommandText = "UPDATE " +
            "sound SET " +
            " hide_me=0 WHERE " +
            " {0}=:{1};";

        /// <summary>
        /// Same placeholders as the hide template, but removes the matching rows.
        /// </summary>
        public const string deleteContextMenuCommandText = "DELETE FROM " +
            "sound WHERE " +
            " {0}=:{1};";

        /// <summary>
        /// GetFolderById fills {0} with the text ":id", so the id is bound as a parameter rather
        /// than written into the SQL.
        /// </summary>
        public const string folderSelectCommand = "SELECT " +
           "folder FROM " +
           "sound WHERE id={0};";

	/// <summary>
	/// Starts disconnected; nothing opens until Open is called.
	/// </summary>
	public DatabaseController_New() 
	{
                dbConnection = null;
	}


        /// <summary>
        /// Returns true at once when a connection is already usable. Otherwise it takes a new
        /// connection from clsGetConnection, opens it and sends the timeout setting. Any exception
        /// is logged and becomes false, with an extra message box when the error text reports the
        /// server's connection limit.
        /// </summary>
        public  bool Open()
        {
            try
            {
               
                if(isConnected())
                {
                    return true;
                }

                // GetConnection returns null on failure. The Open call below then throws, and the
                // catch returns false.
                dbConnection = clsGetConnection.GetConnection();
                dbConnection.Open();
                // setTimeOut logs its own errors, so a failed timeout command does not make Open
                // fail.
                setTimeOut();
            }
            catch (Exception e)
            {
                Utils.LogWrite(LogEventType.Error, string.Format("DatabaseController: Couldn't connect to database {0}\n{1}", "", e.Message));
                // Matched on the message text, so the box appears only for errors whose message
                // contains this phrase.
                if (e.Message.Contains("maximum number of allowed connections"))
                {
                    System.Windows.MessageBox.Show("Maximum cubeSQL Server Connections Reached! Please try again later!");
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only a null reference or the Closed state count as disconnected. States such as Broken
        /// or Connecting return true.
        /// </summary>
        public bool isConnected()
        {
            if( dbConnection==null || dbConnection.State==ConnectionState.Closed)
            {
                return false;
            }

            return true;
        }

	/// <summary>
	/// Maps a BASS channel type code to a display name. When the MO3 flag bit is set, it is cleared
	/// before the lookup and " (MO3)" is appended. For example, 0x20103 becomes 0x20003 and yields
	/// "FastTracker 2 (MO3)". Codes that are not listed give "Unknown Type".
	/// </summary>
	public static string stringWithChannelType(int ctype)
	{
		
		string n="";
		string s;
		const uint BASS_CTYPE_MUSIC_MO3 = 0x00000100;
		const uint BASS_CTYPE_SAMPLE =  1;
		const uint BASS_CTYPE_RECORD =  2;
		const uint BASS_CTYPE_STREAM =  (1 << 16);
		const uint BASS_CTYPE_STREAM_OGG =(BASS_CTYPE_STREAM + 2);
		const uint BASS_CTYPE_STREAM_MP1 =(BASS_CTYPE_STREAM + 3);
		const uint BASS_CTYPE_STREAM_MP2 =(BASS_CTYPE_STREAM + 4);
		const uint BASS_CTYPE_STREAM_MP3 =(BASS_CTYPE_STREAM + 5);
		const uint BASS_CTYPE_STREAM_AIFF =(BASS_CTYPE_STREAM + 6);
		const uint BASS_CTYPE_STREAM_CA =(BASS_CTYPE_STREAM + 7);
		const uint BASS_CTYPE_STREAM_FLOAT =0x100;
		const uint BASS_CTYPE_STREAM_WAV =0x40000;
		const uint BASS_CTYPE_STREAM_WAV_PCM=0x50001;
		const uint BASS_CTYPE_STREAM_WAV_FLOAT=0x50003;
		const uint BASS_CTYPE_MUSIC_MOD=0x20000;
		const uint BASS_CTYPE_MUSIC_MTM=(BASS_CTYPE_MUSIC_MOD + 1);
		const uint BASS_CTYPE_MUSIC_S3M=(BASS_CTYPE_MUSIC_MOD + 2);
		const uint BASS_CTYPE_MUSIC_XM=(BASS_CTYPE_MUSIC_MOD + 3);
		const uint BASS_CTYPE_MUSIC_IT=(BASS_CTYPE_MUSIC_MOD + 4);

		if((ctype & BASS_CTYPE_MUSIC_MO3) != 0) 
		{
            // The mask clears the flag bit and every bit above the low 20, leaving the base type
            // for the switch.
            ctype &= 0x000FFEFF;
			n=" (MO3)";
		}


		switch((uint)ctype)
		{ 
		case BASS_CTYPE_SAMPLE :
			s="Sample";
			break;
		case BASS_CTYPE_RECORD :
			s="Recording Channel";
			break;
		case BASS_CTYPE_STREAM :
			s="User Stream";
			break;
		case BASS_CTYPE_STREAM_OGG :
			s="OGG";
			break;
		case BASS_CTYPE_STREAM_MP1 :
			s="MP1";
			break;
		case BASS_CTYPE_STREAM_MP2 :
			s="MP2";
			break;
		case BASS_CTYPE_STREAM_MP3 :
			s="MP3";
			break;
		case BASS_CTYPE_STREAM_AIFF :
			s="AIFF";
			break;
		case BASS_CTYPE_STREAM_CA :
			s="CoreAudio";
			break;
		case BASS_CTYPE_STREAM_FLOAT :
			s="Floating-point PCM WAVE";
			break;
		// All three WAVE codes share one label, so PCM and float WAV streams both show as WAVE.
		case BASS_CTYPE_STREAM_WAV :
		case BASS_CTYPE_STREAM_WAV_PCM :
		case BASS_CTYPE_STREAM_WAV_FLOAT :
			s="WAVE";
			break;
		case BASS_CTYPE_MUSIC_MOD :
			s="MOD";
			break;
		case BASS_CTYPE_MUSIC_MTM :
			s="MultiTracker";
			break;
		case BASS_CTYPE_MUSIC_S3M :
			s="ScreamTracker 3";
			break;
		case BASS_CTYPE_MUSIC_XM :
			s="FastTracker 2";
			break;
		case BASS_CTYPE_MUSIC_IT :
			s="Impulse Tracker";
			break;
		default :
			s="Unknown Type";
			break;
		}

		return (string)(s + n);
	}

        /// <summary>
        /// Copies ID3v1 fields from tags whose Chunk is "MP3.ID3v1" into the insert parameters;
        /// tags of other chunks are ignored. A later tag with the same name overwrites an earlier
        /// one. AddFile calls this before the ID3v2 reader, so v2 values replace these.
        /// </summary>
        public void AddFileMP3ID3v1Parameters(DbCommand insertCommand, IList<Tag> tags)
	{
        for (int i = 0; i < tags.Count; i++)
        {
            if (tags[i].Chunk.CompareTo("MP3.ID3v1")==0)
            {
             
               
                if (tags[i].Name.CompareTo("Title") == 0)
                {
		            insertCommand.Parameters["@track_title"].Value = tags[i].Value;
                    continue;
                }

                if (tags[i].Name.CompareTo("Artist") == 0)
                {
                    insertCommand.Parameters["@artist"].Value = tags[i].Value;
                    continue;
                }

                if (tags[i].Name.CompareTo("Album") == 0)
                {
                    insertCommand.Parameters["@cd_title"].Value = tags[i].Value;
                    continue;
                }

                if (tags[i].Name.CompareTo("Comment") == 0)
                {
                    // An empty comment leaves the description that AddFile preset from the file
                    // name.
                    if (tags[i].Value.Length > 0)
                    {
                        insertCommand.Parameters["@description"].Value = tags[i].Value;
                    }
                    continue;
                }

                if (tags[i].Name.CompareTo("Track") == 0)
                {
                    int d;
                    // A track value that int.TryParse rejects, such as "3/12", stores index 1; "7"
                    // stores 7.
                    insertCommand.Parameters["@index"].Value = ( int.TryParse(tags[i].Value, out d  ) ? Convert.ToInt32(tags[i].Value) : 1);
                    continue;
                }

                if (tags[i].Name.CompareTo("Genre") == 0)
                {
                    insertCommand.Parameters["@genre"].Value = tags[i].Value;
                    continue;
                }

                if (tags[i].Name.CompareTo("Year") == 0)
                {
                    insertCommand.Parameters["@original_date"].Value = tags[i].Value;
                    continue;
                }
              
            }
        }		
		
	}
	/// <summary>
	/// Same mapping as the ID3v1 reader for "MP3.ID3v2" tags. In addition, "Descrition" goes to
	/// comment, and Publisher and Composer go to their own columns.
	/// </summary>
	public void AddFileMP3ID3v2Parameters(DbCommand insertCommand, IList<Tag> tags)
	{
        for (int i = 0; i < tags.Count; i++)
        {
            if (tags[i].Chunk.CompareTo("MP3.ID3v2")==0)
            {
              
                if (tags[i].Name.CompareTo("Title") == 0)
                {
                    insertCommand.Parameters["@track_title"].Value = tags[i].Value;
                    continue;
                }

                if (tags[i].Name.CompareTo("Artist") == 0)
                {
                    insertCommand.Parameters["@artist"].Value = tags[i].Value;
                    continue;
                }

                if (tags[i].Name.CompareTo("Album") == 0)
                {
                    insertCommand.Parameters["@cd_title"].Value = tags[i].Value;
                    continue;
                }

                if (tags[i].Name.CompareTo("Comment") == 0)
                {
                    if (tags[i].Value.Length > 0)
                    {
                        insertCommand.Parameters["@description"].Value = tags[i].Value;
                    }
                    continue;
                }

                if (tags[i].Name.CompareTo("Track") == 0)
                {
                    int d;
                    insertCommand.Parameters["@index"].Value = (int.TryParse(tags[i].Value, out d) ? Convert.ToInt32(tags[i].Value) : 1);
                    continue;
                }

                if (tags[i].Name.CompareTo("Genre") == 0)
                {
                    insertCommand.Parameters["@genre"].Value = tags[i].Value;
                    continue;
                }

                if (tags[i].Name.CompareTo("Year") == 0)
                {
                    insertCommand.Parameters["@original_date"].Value = tags[i].Value;
                    continue;
                }

                if (tags[i].Name.CompareTo("Descrition") == 0)
                {
                    insertCommand.Parameters["@comment"].Value = tags[i].Value;
                    continue;
                }

                if (tags[i].Name.CompareTo("Publisher") == 0)
                {
                    insertCommand.Parameters["@publisher"].Value = tags[i].Value;
                    continue;
                }

                if (tags[i].Name.CompareTo("Composer") == 0)
                {
                    insertCommand.Parameters["@composer"].Value = tags[i].Value;
                    continue;
                }

            }
        }
		
	}
	/// <summary>
	/// Vorbis comments in the "OGG.VORBIS" chunk are matched by upper-case names. VERSION goes to
	/// take, and LOCATION goes to location, a column no other reader here fills.
	/// </summary>
	public void AddFileOggParameters(DbCommand insertCommand, IList<Tag> tags)
	{
        for (int i = 0; i < tags.Count; i++)
        {
            if (tags[i].Chunk.CompareTo("OGG.VORBIS")==0)
            {
                if (tags[i].Name.CompareTo("TITLE") == 0)
                {
                    insertCommand.Parameters["@track_title"].Value = tags[i].Value;
                    continue;
                }

                if (tags[i].Name.CompareTo("ARTIST") == 0)
                {
                    insertCommand.Parameters["@artist"].Value = tags[i].Value;
                    continue;
                }

                if (tags[i].Name.CompareTo("ALBUM") == 0)
                {
                    insertCommand.Parameters["@cd_title"].Value = tags[i].Value;
                    continue;
                }

                if (tags[i].Name.CompareTo("VERSION") == 0)
                {
                    insertCommand.Parameters["@take"].Value = tags[i].Value;
                    continue;
                }

                if (tags[i].Name.CompareTo("TRACKNUMBER") == 0)
                {
                    int d;
                    // As in the MP3 readers, a non-numeric TRACKNUMBER such as "3/12" stores index
                    // 1.
                    insertCommand.Parameters["@index"].Value = (int.TryParse(tags[i].Value, out d) ? Convert.ToInt32(tags[i].Value) : 1);
                    continue;
                }

                if (tags[i].Name.CompareTo("DESCRIPTION") == 0)
                {
                    if (tags[i].Value.Length > 0)
                    {
                        insertCommand.Parameters["@description"].Value = tags[i].Value;
                    }
                    continue;
                }

                if (tags[i].Name.CompareTo("GENRE") == 0)
                {
                    insertCommand.Parameters["@genre"].Value = tags[i].Value;
                    continue;
                }

                if (tags[i].Name.CompareTo("DATE") == 0)
                {
                    insertCommand.Parameters["@original_date"].Value = tags[i].Value;
                    continue;
                }

                if (tags[i].Name.CompareTo("LOCATION") == 0)
                {
                    insertCommand.Parameters["@location"].Value = tags[i].Value;
                    continue;
                }

            }
        }
		
	}
	/// <summary>
	/// Reads the Description tag of four AIFF text chunks. AIF.NAME becomes the description (only
	/// when non-empty), AIF.AUTH the artist and AIF.ANNO the comment. AIF.APPL values are read past
	/// and not stored.
	/// </summary>
	public void AddFileAifParameters(DbCommand insertCommand, IList<Tag> tags)
	{
		int i;
		
		for(i=0;i<tags.Count;i++)
		{
			if (tags[i].Chunk.CompareTo("AIF.NAME")==0) 
			{
				if (tags[i].Name.CompareTo("Description") == 0)
                {
                    if (tags[i].Value.Length > 0)
                    {
		    			insertCommand.Parameters["@description"].Value=tags[i].Value;
                    }
                    continue;
				}
			}
			else if(tags[i].Chunk.CompareTo("AIF.AUTH")==0)
			{
				if(tags[i].Name.CompareTo("Description") == 0)
                {
					insertCommand.Parameters["@artist"].Value=tags[i].Value;
                }
            }
			else if(tags[i].Chunk.CompareTo("AIF.APPL")==0)
	    	{
				if(tags[i].Name.CompareTo("Description") == 0)
                {
					// put it in the bin
                }
		    }
			else if(tags[i].Chunk.CompareTo("AIF.ANNO")==0)
			{
			      if(tags[i].Name.CompareTo("Description") == 0)
                {
					insertCommand.Parameters["@comment"].Value=tags[i].Value;
                }
            }
        }
		
	}
	/// <summary>
	/// Applies the ID3v2 field mapping to tags whose Chunk is exactly "WMA". AddFile uses it for
	/// .wma and .wmv files.
	/// </summary>
	public void AddFileWmaParameters(DbCommand insertCommand, IList<Tag> tags)
	{

        for (int i = 0; i < tags.Count; i++)
        {
		if(tags[i].Chunk.CompareTo("WMA")==0)
		{
		      if(tags[i].Name.CompareTo("Title") == 0)
              {
                  insertCommand.Parameters["@track_title"].Value = tags[i].Value;
                  continue;
              }
		      else if(tags[i].Name.CompareTo("Artist") == 0)
              {
                  insertCommand.Parameters["@artist"].Value = tags[i].Value;
                  continue;
              }
		      else if(tags[i].Name.CompareTo("Album") == 0)
              {
                  insertCommand.Parameters["@cd_title"].Value = tags[i].Value;
                  continue;
              }
		      else if(tags[i].Name.CompareTo("Comment") == 0)
              {
                  if (tags[i].Value.Length > 0)
                  {
                      insertCommand.Parameters["@description"].Value = tags[i].Value;
                  }
                  continue;
              }
		      else if(tags[i].Name.CompareTo("Track") == 0)
              {
                  int d;
                  insertCommand.Parameters["@index"].Value = (int.TryParse(tags[i].Value, out d) ? Convert.ToInt32(tags[i].Value) : 1);
                  continue;
              }
		      else if(tags[i].Name.CompareTo("Genre") == 0)
              {
                  insertCommand.Parameters["@genre"].Value = tags[i].Value;
                  continue;
              }
		      else if(tags[i].Name.CompareTo("Year") == 0)
              {
                  insertCommand.Parameters["@original_date"].Value = tags[i].Value;
                  continue;
              }
		      else if(tags[i].Name.CompareTo("Descrition") == 0)
              {
                  insertCommand.Parameters["@comment"].Value = tags[i].Value;
                  continue;
              }
		      else if(tags[i].Name.CompareTo("Publisher") == 0)
              {
                  insertCommand.Parameters["@publisher"].Value = tags[i].Value;
                  continue;
              }
		      else if(tags[i].Name.CompareTo("Composer") == 0)
              {
                  insertCommand.Parameters["@composer"].Value = tags[i].Value;
                  continue;
              }
		    

             }
        }
		
	}
    /// <summary>
    /// Applies the same field mapping to "MP4" chunk tags. AddFile uses it for .m4a, .mp4 and .aac
    /// files.
    /// </summary>
    public void AddFileMP4Parameters(DbCommand insertCommand, IList<Tag> tags)
    {

         for (int i = 0; i < tags.Count; i++)
        {
        if(tags[i].Chunk.CompareTo("MP4")==0)
        {
          if(tags[i].Name.CompareTo("Title") == 0)
          {
              insertCommand.Parameters["@track_title"].Value = tags[i].Value;
              continue;
          }

          if(tags[i].Name.CompareTo("Artist") == 0)
          {
              insertCommand.Parameters["@artist"].Value = tags[i].Value;
              continue;
          }

          if(tags[i].Name.CompareTo("Album") == 0)
          {
              insertCommand.Parameters["@cd_title"].Value = tags[i].Value;
              continue;
          }

          if(tags[i].Name.CompareTo("Comment") == 0)
          {
              if (tags[i].Value.Length > 0)
              {
                  insertCommand.Parameters["@description"].Value = tags[i].Value;
              }
              continue;
          }

          if(tags[i].Name.CompareTo("Track") == 0)
          {
              int d;
              insertCommand.Parameters["@index"].Value = (int.TryParse(tags[i].Value, out d) ? Convert.ToInt32(tags[i].Value) : 1);
              continue;
          }

          if(tags[i].Name.CompareTo("Genre") == 0)
          {
              insertCommand.Parameters["@genre"].Value = tags[i].Value;
              continue;
          }

          if(tags[i].Name.CompareTo("Year") == 0)
          {
              insertCommand.Parameters["@original_date"].Value = tags[i].Value;
              continue;
          }

          if(tags[i].Name.CompareTo("Descrition") == 0)
          {
              insertCommand.Parameters["@comment"].Value = tags[i].Value;
              continue;
          }

          if(tags[i].Name.CompareTo("Publisher") == 0)
          {
              insertCommand.Parameters["@publisher"].Value = tags[i].Value;
              continue;
          }

          if(tags[i].Name.CompareTo("Composer") == 0)
          {
              insertCommand.Parameters["@composer"].Value = tags[i].Value;
              continue;
          }
        }
    }
		
	}

    /// <summary>
    /// Applies the same field mapping to "FLAC" chunk tags for .flac files.
    /// </summary>
    public void AddFileFLACParameters(DbCommand insertCommand, IList<Tag> tags)
    {

         for (int i = 0; i < tags.Count; i++)
        {
        if(tags[i].Chunk.CompareTo("FLAC")==0)
        {
          if(tags[i].Name.CompareTo("Title") == 0)
          {
              insertCommand.Parameters["@track_title"].Value = tags[i].Value;
              continue;
          }

          if(tags[i].Name.CompareTo("Artist") == 0)
          {
              insertCommand.Parameters["@artist"].Value = tags[i].Value;
              continue;
          }

          if(tags[i].Name.CompareTo("Album") == 0)
          {
              insertCommand.Parameters["@cd_title"].Value = tags[i].Value;
              continue;
          }

          if(tags[i].Name.CompareTo("Comment") == 0)
          {
              if (tags[i].Value.Length > 0)
              {
                  insertCommand.Parameters["@description"].Value = tags[i].Value;
              }
              continue;
          }

          if(tags[i].Name.CompareTo("Track") == 0)
          {
              int d;
              insertCommand.Parameters["@index"].Value = (int.TryParse(tags[i].Value, out d) ? Convert.ToInt32(tags[i].Value) : 1);
              continue;
          }

          if(tags[i].Name.CompareTo("Genre") == 0)
          {
              insertCommand.Parameters["@genre"].Value = tags[i].Value;
              continue;
          }

          if(tags[i].Name.CompareTo("Year") == 0)
          {
              insertCommand.Parameters["@original_date"].Value = tags[i].Value;
              continue;
          }

          if(tags[i].Name.CompareTo("Descrition") == 0)
          {
              insertCommand.Parameters["@comment"].Value = tags[i].Value;
              continue;
          }

          if(tags[i].Name.CompareTo("Publisher") == 0)
          {
              insertCommand.Parameters["@publisher"].Value = tags[i].Value;
              continue;
          }

          if(tags[i].Name.CompareTo("Composer") == 0)
          {
              insertCommand.Parameters["@composer"].Value = tags[i].Value;
              continue;
          }
        }
    }
		
	}
	/// <summary>
	/// Reads ID3v2 tags embedded in WAV or AIFF files (chunk "WAV.ID3v2" or "AIF.ID3v2") with the
	/// MP3 field mapping. AddFile calls it only when the matching parms flag is set, and otherwise
	/// blanks track_title.
	/// </summary>
	public void AddFileId3Parameters(DbCommand insertCommand, IList<Tag> tags)
	{

        for (int i = 0; i < tags.Count; i++)
        {
        if(tags[i].Chunk.CompareTo("WAV.ID3v2")==0 || tags[i].Chunk.CompareTo("AIF.ID3v2")==0 )
        {
          if(tags[i].Name.CompareTo("Title") == 0)
          {
              insertCommand.Parameters["@track_title"].Value = tags[i].Value;
              continue;
          }

          if(tags[i].Name.CompareTo("Artist") == 0)
          {
              insertCommand.Parameters["@artist"].Value = tags[i].Value;
              continue;
          }

          if(tags[i].Name.CompareTo("Album") == 0)
          {
              insertCommand.Parameters["@cd_title"].Value = tags[i].Value;
              continue;
          }

          if(tags[i].Name.CompareTo("Comment") == 0)
          {
              if (tags[i].Value.Length > 0)
              {
                  insertCommand.Parameters["@description"].Value = tags[i].Value;
              }
              continue;
          }

          if(tags[i].Name.CompareTo("Track") == 0)
          {
              int d;
              insertCommand.Parameters["@index"].Value = (int.TryParse(tags[i].Value, out d) ? Convert.ToInt32(tags[i].Value) : 1);
              continue;
          }

          if(tags[i].Name.CompareTo("Genre") == 0)
          {
              insertCommand.Parameters["@genre"].Value = tags[i].Value;
              continue;
          }

          if(tags[i].Name.CompareTo("Year") == 0)
          {
              insertCommand.Parameters["@original_date"].Value = tags[i].Value;
              continue;
          }

          if(tags[i].Name.CompareTo("Descrition") == 0)
          {
              insertCommand.Parameters["@comment"].Value = tags[i].Value;
              continue;
          }

          if(tags[i].Name.CompareTo("Publisher") == 0)
          {
              insertCommand.Parameters["@publisher"].Value = tags[i].Value;
              continue;
          }

          if(tags[i].Name.CompareTo("Composer") == 0)
          {
              insertCommand.Parameters["@composer"].Value = tags[i].Value;
              continue;
          }
        }
    }
		
	}
	/// <summary>
	/// Reads a value from space-split "key=value" words, letting a value run on over later words
	/// without '=' up to the next key. For example ["Scene=12", "A", "Take=3"] with "scene" gives
	/// "12 A", and with "take" gives "3".
	/// </summary>
	string ExtractSpacedToken(string[] tokens,string token)
	{
        bool found = false;//in case we find the first token but no second one :(
        char[] split3 = new char[] { '=' };
        string sReturn="";
        for (int i = 0; i < tokens.Length; i++)
        {
             
            string[] s = tokens[i].Split(split3);
            // A word without '=' is appended, after a space, only once the wanted key has been
            // found. Such words before the key are ignored.
            if (s.Length == 1) { if (found) { sReturn = sReturn + ' ' + tokens[i]; } continue; }
            // Keys shorter than four characters are skipped whether or not the key was found, so a
            // word such as "id=5" neither ends the value nor joins it.
            if (s[0].Length < 4) { continue; }

            string v= s[0];
            // Dropping the first character lets a key carry one leading prefix character. With
            // token "take", both "Take=3" and "sTake=3" match, because the whole key and the
            // trimmed key are both compared.
            v = v.Substring(1);

			if(s.Length>1)
			{
                if (found == false)
				{
                    // Only the key side is lower-cased, so token must already be lower case, as
                    // every caller passes it.
                    if (v.ToLower().CompareTo(token) != 0 && s[0].ToLower().CompareTo(token) != 0)
					{
						//we haven't got very far yet
						continue;
					}
                    //we have found a token but we might need more the rest of the seconf token.
                    found = true;
					// Only the text between the first and second '=' is kept, so "Scene=1=2" gives
					// "1".
					sReturn=s[1]	;
				}
                else if (found == true)
                {
                    // The next key=value word ends the value.
                    break;
				}
            }
        } 
        return sReturn;
	}

    /// <summary>
    /// Copies Broadcast WAVE fields from "WAV.BEXT" tags, then parses the BEXT description for
    /// scene, take, speed, tape, note and project entries. The field copies are unconditional, but
    /// parsed entries are written only when non-empty, so values from earlier readers survive where
    /// the description lacks an entry.
    /// </summary>
    public void AddFileBextParameters(DbCommand insertCommand, IList<Tag> tags)
	{
		string dummy="";
		
		//so long as we have one everything is good
		for(int i=0;i<tags.Count;i++)
		{
            if(tags[i].Chunk.CompareTo("WAV.BEXT")==0)
			{
                if(tags[i].Name.CompareTo("Description")==0)
                {
                    // Keeps the last BEXT description seen; that text is the one parsed below.
                    dummy = tags[i].Value;
					insertCommand.Parameters["@description"].Value=dummy;
				}
                else if (tags[i].Name.CompareTo("OriginationDate") == 0)
				{
                    insertCommand.Parameters["@original_date"].Value = tags[i].Value;
                }
                else if (tags[i].Name.CompareTo("OriginationTime") == 0)
				{
                    insertCommand.Parameters["@timecode"].Value = Utils.TimeString(tags[i].Value);
                }
                else if (tags[i].Name.CompareTo("Originator") == 0)
				{
                    insertCommand.Parameters["@originator"].Value = tags[i].Value;
                }
                else if (tags[i].Name.CompareTo("OriginatorReference") == 0)
				{
                    insertCommand.Parameters["@originator_ref"].Value = tags[i].Value;
                }
                else if (tags[i].Name.CompareTo("CodingHistory") == 0)
				{
                    insertCommand.Parameters["@coding_history"].Value = tags[i].Value;
                }
			}
        }
		
		// Without a description there is nothing to parse, and the fields copied above stand.
		if(dummy.Length==0){return;}
		//Does it have equals signs or is it a space split list
		int chType=1;
        char[] space = new char[]{  '\n'};
		char[] split1 = new char[]{' '};
		char[] split2 = new char[] { '=' };
        // Line-split parsing is tried first. A description of one line goes to the space-split
        // branch.
        string[] t = dummy.Split(space);
        if (t.Length == 1)
		{
			
            // A one-line description is parsed word by word, so "Scene=12 A Take=3" gives scene
            // "12 A" and take "3".
            t = dummy.Split(split1);
            if (t.Length == 0)
			{
				return;
			}
			chType=0;
		}
		 
        string project="";
        string note = "";
        string tape = "";
        string speed = "";
        string take = "";
        string scene = "";
        string[] u;
        // Line mode treats each line as one key=value entry. A repeated key overwrites the earlier
        // one, whereas the space-split mode keeps the first.
        if (chType == 1)
		{
            for (int i = 0; i < t.Length; i++)
			{
                u = t[i].Split(split2);
                if (u.Length > 1)
				{
                  
					//Ensure we always have a first
                    if (u[0].Length < 4) { continue; }

                    // As in ExtractSpacedToken, the first character is dropped so prefixed keys
                    // match. Both the trimmed and the whole key are compared lower-cased, so
                    // "sSCENE=12" and "sTAKE=3" on two lines give scene "12" and take "3".
                    string v = u[0].Substring(1);

					if(v.ToLower().CompareTo("scene")==0 || u[0].ToLower().CompareTo("scene")==0)
					{
                        scene = u[1];
                        continue;
					}
                    if (v.ToLower().CompareTo("take") == 0 || u[0].ToLower().CompareTo("take") == 0)
					{
                        take = u[1];
                        continue;
					}
                    if (v.ToLower().CompareTo("speed") == 0 || u[0].ToLower().CompareTo("speed") == 0)
					{
                        speed = u[1];
                        continue;
					}
                    if (v.ToLower().CompareTo("tape") == 0 || u[0].ToLower().CompareTo("tape") == 0)
					{
                        tape = u[1];
                        continue;
					}
                    if (v.ToLower().CompareTo("project") == 0 || u[0].ToLower().CompareTo("project") == 0)
					{
                        project = u[1];
                        continue;
					}
                    if (v.ToLower().CompareTo("note") == 0 || u[0].ToLower().CompareTo("note") == 0)
					{
                        note = u[1];
                        continue;
					}
			     }
			}
			
		}
		else if(chType == 0)
		{
		
            // Each call rescans all the words, so the six keys may appear in any order.
            scene = ExtractSpacedToken(t, "scene");
            take = ExtractSpacedToken(t, "take");
            speed = ExtractSpacedToken(t, "speed");
            tape = ExtractSpacedToken(t, "tape");
            note = ExtractSpacedToken(t, "note");
            project = ExtractSpacedToken(t, "project");			
		}
		
        // speed is stored as frame_rate and note as comment. Empty results leave those parameters
        // as earlier readers set them.
        if(scene.Length>0){insertCommand.Parameters["@scene"].Value=scene;}
        if(take.Length>0){insertCommand.Parameters["@take"].Value=take;}
        if(speed.Length>0){insertCommand.Parameters["@frame_rate"].Value=speed;}
        if(tape.Length>0){insertCommand.Parameters["@tape"].Value=tape;}
        if(note.Length>0){insertCommand.Parameters["@comment"].Value=note;}
        if(project.Length>0){insertCommand.Parameters["@project_name"].Value=project;}
	}
	/// <summary>
	/// Overwrites the description with the first "WAV.NMIX" Description tag and stops; later NMIX
	/// tags are not read.
	/// </summary>
	public void AddFileNmixParameters(DbCommand insertCommand, IList<Tag> tags)
	{
		//We can use the header description from a nemesis file 
        for (int i = 0; i < tags.Count; i++)
		{
            if (tags[i].Chunk.CompareTo("WAV.NMIX")==0 )
			{
                if (tags[i].Name.CompareTo("Description") == 0)
                {
                    insertCommand.Parameters["@description"].Value = tags[i].Value;
					
					//Swicth to the NMIX header if we have one
					break;
                }
            }
        }
		
	}

    /// <summary>
    /// Copies the BWF fields carried in iXML (chunk "WAV.IXML.BWF") to the same columns the BEXT
    /// reader uses. AddFile runs it after the BEXT and NMIX readers, so its values win where more
    /// than one source exists.
    /// </summary>
    public void AddFileIxmlParameters(DbCommand insertCommand, IList<Tag> tags)
    {
        for (int i = 0; i < tags.Count; i++)
        {
            if (tags[i].Chunk.CompareTo("WAV.IXML.BWF") == 0)
            {
                if (tags[i].Name.CompareTo("Description") == 0)
                {
                    insertCommand.Parameters["@description"].Value = tags[i].Value;

                }
                else if (tags[i].Name.CompareTo("OriginationDate") == 0)
                {
                    insertCommand.Parameters["@original_date"].Value = tags[i].Value;
                }
                else if (tags[i].Name.CompareTo("OriginationTime") == 0)
                {
                    insertCommand.Parameters["@timecode"].Value = Utils.TimeString(tags[i].Value);
                }
                else if (tags[i].Name.CompareTo("Originator") == 0)
                {
                    insertCommand.Parameters["@originator"].Value = tags[i].Value;
                }
                else if (tags[i].Name.CompareTo("OriginatorReference") == 0)
                {
                    insertCommand.Parameters["@originator_ref"].Value = tags[i].Value;
                }
                else if (tags[i].Name.CompareTo("CodingHistory") == 0)
                {
                    insertCommand.Parameters["@coding_history"].Value = tags[i].Value;
                }

            }
        }

    }

	/// <summary>
	/// Copies library metadata from "WAV.SNDM" or "AIF.SNDM" tags, one column per tag name. It is
	/// the last reader AddFile runs for WAV and AIFF files, so its values override those of the
	/// other readers.
	/// </summary>
	public void AddFileSndmParameters(DbCommand insertCommand, IList<Tag> tags)
	{
        for (int i = 0; i < tags.Count; i++)
        {
         if(tags[i].Chunk.CompareTo("WAV.SNDM")==0 || tags[i].Chunk.CompareTo("AIF.SNDM")==0 )
		 {

          if(tags[i].Name.CompareTo("Artist") == 0)
          {
           insertCommand.Parameters["@artist"].Value=tags[i].Value;
           continue;
          }
          else if(tags[i].Name.CompareTo("Category") == 0)
          {
           insertCommand.Parameters["@category"].Value=tags[i].Value;
           continue;
          }
          else if(tags[i].Name.CompareTo("CategoryShort") == 0)
          {
           insertCommand.Parameters["@category_short"].Value=tags[i].Value;
           continue;
          }
          else if(tags[i].Name.CompareTo("Comment") == 0)
          {
           insertCommand.Parameters["@comment"].Value=tags[i].Value;
           continue;
          }
          else if(tags[i].Name.CompareTo("Composer") == 0)
          {
           insertCommand.Parameters["@composer"].Value=tags[i].Value;
           continue;
          }
          else if(tags[i].Name.CompareTo("Description") == 0)
          {
           insertCommand.Parameters["@description"].Value=tags[i].Value;
           continue;
          }
          else if(tags[i].Name.CompareTo("Designer") == 0)
          {
           insertCommand.Parameters["@designer"].Value=tags[i].Value;
           continue;
          }
          else if(tags[i].Name.CompareTo("Genre") == 0)
          {
           insertCommand.Parameters["@genre"].Value=tags[i].Value;
           continue;
          }
          else if(tags[i].Name.CompareTo("Group") == 0)
          {
           insertCommand.Parameters["@group"].Value=tags[i].Value;
           continue;
          }
          else if(tags[i].Name.CompareTo("Library") == 0)
          {
           insertCommand.Parameters["@library"].Value=tags[i].Value;
           continue;
          }
          else if(tags[i].Name.CompareTo("ProjectName") == 0)
          {
           insertCommand.Parameters["@library"].Value=tags[i].Value;
           continue;
          }
          else if(tags[i].Name.CompareTo("Publisher") == 0)
          {
           insertCommand.Parameters["@project_name"].Value=tags[i].Value;
           continue;
          }
          else if(tags[i].Name.CompareTo("CdTitle") == 0)
          {
           insertCommand.Parameters["@cd_title"].Value=tags[i].Value;
           continue;
         }
		}
		}
	}

    /// <summary>
    /// Inserts the audio file into sound. It returns the affected row count: 1 for WAV files with
    /// AXML regions, or 0 when an insert adds nothing or an exception is caught, with the error
    /// text appended to strErrors. tr is attached to the command, so the insert joins the caller's
    /// transaction.
    /// </summary>
    public int AddFile(string fileName, IList<Tag> tags, BASS_CHANNELINFO info, insertParameters parms, StringCollection strErrors, DbTransaction tr)
{
        int i =0;
    	
		try
		{
            // The using block disposes the command on every return path, including the early
            // returns in the AXML branches.
            DbCommand insertCommand=  clsGetConnection.GetCommand();
            insertCommand.Connection = dbConnection;
            insertCommand.CommandText = insertCommandText;
            insertCommand.Transaction = tr;
            using (insertCommand)
            {
            
       //Dynamically Add Parameters
            string[] sFields = {"folder", "filename", "description", "sample_rate", 
            "path", "start", "length", "hide_me", "bitrate", "channels", "date_added", "type", "cd_title", 
            "artist", "coding_history", "original_date", "originator_ref", "originator", "timecode", 
            "category_short", "category", "index", "comment", "episode", "frame_rate", "group", 
            "library", "location", "project_name", "rating", "tape", "scene", "snap_point", "take", 
            "track_title","composer","designer","publisher","genre"};

            // The extension keeps its dot, which the comparisons below rely on.
            string ext = System.IO.Path.GetExtension(fileName);
            string path = System.IO.Path.GetDirectoryName(fileName);

            // Splits the directory into folder names; the last one becomes the category below.
            string[] s = path.Split('\\');
            // Parameters are added in sFields order, which matches the column order of
            // insertCommandText. The six listed names get Int32 and everything else String. A new
            // column must go in the same place in both lists.
            foreach (string f in sFields)
            {
                if (f.CompareTo("hide_me") == 0 || f.CompareTo("channels") == 0 || f.CompareTo("sample_rate") == 0 || f.CompareTo("index") == 0 || f.CompareTo("rating") == 0 || f.CompareTo("snap_point") == 0)
                {
                    insertCommand.Parameters.Add(CreateParameter("@" + f, DbType.Int32, insertCommand));
                }
                else
                {
                    insertCommand.Parameters.Add(CreateParameter("@" + f, DbType.String, insertCommand));
                }
            }
            
            //Fill Non Dynamic values
            if (path.StartsWith("\\"))
            {
                // A path starting with a backslash, such as a UNC share, is stored unchanged;
                // other paths go through WindowMain.EncodePath.
                insertCommand.Parameters["@folder"].Value = path;
            }
            else 
            {
                insertCommand.Parameters["@folder"].Value = WindowMain.EncodePath(path);
            }

            insertCommand.Parameters["@filename"].Value=System.IO.Path.GetFileName(fileName);
            //We will fill in description in a minute.
            insertCommand.Parameters["@description"].Value =System.IO.Path.GetFileNameWithoutExtension(fileName);
            insertCommand.Parameters["@sample_rate"].Value = info.freq;

           //strip network paths for key names.
            string newPath="";
            char tokenseparator='/';//used for splitting up network files

            // Backslashes become '/' and then a double slash becomes "/Volumes/". So a returned
            // "\\PC1\Share\a.wav" turns into "/Volumes/PC1/Share/a.wav" before the loop below
            // drops one token.
            newPath = Utils.GetNetworkPath(fileName).Replace("\\", "/").Replace("//", "/Volumes/");
            if (newPath.Length > 0)
            {	//get the values delimited by "/" characters
                string[] tokens = newPath.Split(tokenseparator);
                string unc = "";
                int count = 0;
                // Empty tokens from leading or doubled slashes are skipped, and the second
                // non-empty token is dropped, so "/Volumes/PC1/Share/a.wav" becomes
                // "/Volumes/Share/a.wav". The loop reuses the method-wide i.
                for (i = 0; i < tokens.Length; i++)
                {
                    if (tokens[i].Length != 0)
                    {
                        //skip the second token, the computer name
                        if (count != 1)
                        {
                            unc = unc + tokenseparator + tokens[i];
                        }
                        count++;
                    }
                }

                //build the unc
                newPath = unc;
            }

            // An empty network path is stored as an empty string, which still satisfies the NOT
            // NULL column.
            insertCommand.Parameters["@path"].Value = newPath;
            insertCommand.Parameters["@start"].Value = "0";
            // Uses two decimals and the invariant culture, so 12.5 seconds is stored as "12.50"
            // whatever the system locale.
            insertCommand.Parameters["@length"].Value = parms.length.ToString("F2",System.Globalization.CultureInfo.InvariantCulture);		
            insertCommand.Parameters["@hide_me"].Value=0;
            insertCommand.Parameters["@sample_rate"].Value=info.freq;
            insertCommand.Parameters["@bitrate"].Value=info.origres;
            insertCommand.Parameters["@channels"].Value=info.chans;
            // Uses the invariant culture, so the stored date text does not depend on the machine's
            // regional settings.
            insertCommand.Parameters["@date_added"].Value=DateTime.Now.ToString(System.Globalization.CultureInfo.InvariantCulture);
            //GetType
            string t = stringWithChannelType((int)info.ctype);
            t = parms.isWMA ? "Windows Media Audio" : t;
            t = parms.isMP4 ? "AAC Audio" : t;
            t = parms.isFLAC ? "FLAC Loseless Audio" : t;
            insertCommand.Parameters["@type"].Value = t;

            insertCommand.Parameters["@snap_point"].Value=0;
			

			 //Index - Use 1 unless there are more than 1 axml record.
    		//Also start and length can be partitioned playhead and length.
            insertCommand.Parameters["@index"].Value=1;
			//set house rating for sorting.
		 insertCommand.Parameters["@rating"].Value=3;

         // Category is the last folder name, so "C:\Sounds\Rain\a.wav" gives "Rain".
         insertCommand.Parameters["@category"].Value = s.Length>0?s[s.Length-1]:"";

			// Extensions are compared lower-cased, so ".WAV" takes the WAV branch. Other
			// extensions skip every tag reader but are still inserted with the defaults.
			ext = ext.ToLower();
			// The WAV branch returns on every path, so the description check and insert after the
			// if chain serve only the other formats.
			if(ext.CompareTo(".wav")==0 || ext.CompareTo(".bwf") ==0)
			{
                //AXML chunks only get trasferred if all the other tags have been processed (e.g. it overwrites BEXT, IXML, ID3v2
				if(parms.isWAVId3)
				{
					AddFileId3Parameters(insertCommand,tags);
				}
				else
				{
				    // Without ID3 data, track_title is set to an empty string rather than left
				    // unset.
				    insertCommand.Parameters["@track_title"].Value="";
				}
				
				//Bext - override when avaialble
				if(parms.isBext)
				{
					AddFileBextParameters(insertCommand,tags);
                }
                //NMIX token
                if (parms.isNmix)
                {
                    AddFileNmixParameters(insertCommand,tags);
			    }
                //IXML token
                if (parms.isIxml || !parms.isBext)
				{
					// iXML is read when present or whenever there is no BEXT chunk. The readers
					// run in the order ID3, BEXT, NMIX, iXML, SNDM, and each overwrites the fields
					// it sets.
					AddFileIxmlParameters(insertCommand,tags);
			    }
				if(parms.isSNDM)
				{
					AddFileSndmParameters(insertCommand,tags);
				}
                // An all-blank description falls back to the file name. Otherwise each literal
                // "Description" in it is replaced by the file name, so "Description take 2" for
                // rain.wav becomes "rain take 2".
                string wavDesription = (String)insertCommand.Parameters["@description"].Value;
				wavDesription=wavDesription.Trim();
                if (wavDesription.Length == 0)
				{
                    wavDesription = System.IO.Path.GetFileNameWithoutExtension(fileName);
				}
				else
				{
                    wavDesription = wavDesription.Replace("Description", System.IO.Path.GetFileNameWithoutExtension(fileName));				
				}
                insertCommand.Parameters["@description"].Value=wavDesription;

				// countAxmlIndexes picks the region mode. Zero inserts one plain row, 1 inserts
				// one row limited to the AXML region, and more inserts one row per AXML Time tag.
				if(parms.countAxmlIndexes >0)
				{
					if(parms.countAxmlIndexes==1)
					{
					
						double start=0.0, length=0.0;
                        for (i = 0; i < tags.Count; i++)
						{
							if(tags[i].Chunk.CompareTo("WAV.AXML")==0)
							{
								//Convert End to Start
								if(tags[i].Name.CompareTo("Description")==0)
								{
                                    if (tags[i].Value.Length > 0)
                                    {
										insertCommand.Parameters["@description"].Value=tags[i].Value;
									}
                                }
                                else if (tags[i].Name.CompareTo("Start") == 0)
                                {
									// Negative start times are clamped to 0.
									start=Utils.TimeString(tags[i].Value);
                                    if (start < 0.0)
									{
										start=0;
									}
								}
                                else if (tags[i].Name.CompareTo("Time") == 0 )
								{
									length=Utils.TimeString(tags[i].Value);
									if(length<0)
									{
										// A negative length is reported in strErrors and treated
										// as 0.
										strErrors.Add("DBController.Add: "+  fileName +" wrong AXML time = "+tags[i].Value);							
										length=0;
									}
									// Clips the region to the end of the file using the start read
									// so far. With a 10 s file, Start 2 and Time 9 give length 8.
									if(start+length > parms.length)
									{
										length=parms.length-start;
									}
                                }

							}
						}
                        // No usable region was found, so the row covers the whole file. This is
                        // written to the log, not to strErrors.
                        if (start == 0.0 && length == 0.0)
						{
                            Utils.LogWrite(LogEventType.Error, string.Format("Wrong AXML chunk {0}",  fileName));
                            length = parms.length;
						}
						
						insertCommand.Parameters["@index"].Value=1;
                        // A region that starts at 0 and lies within 0.05 s of the file length is
                        // stored as the whole file. For example, Time 9.97 in a 10 s file gives
                        // start "0" and length "10.00".
                        if (start == 0 && Math.Abs(length - parms.length) <= 0.05f)
						{
							insertCommand.Parameters["@start"].Value="0";
							insertCommand.Parameters["@length"].Value= Math.Round(parms.length,2).ToString("F2",System.Globalization.CultureInfo.InvariantCulture);
						}
						else
						{
							insertCommand.Parameters["@start"].Value= Math.Round(start,2).ToString("F2",System.Globalization.CultureInfo.InvariantCulture);
							insertCommand.Parameters["@length"].Value= Math.Round(length,2).ToString("F2",System.Globalization.CultureInfo.InvariantCulture);
						}
						// A zero row count returns 0 at once; otherwise control falls through to
						// the return of 1 below.
						i = insertCommand.ExecuteNonQuery();
                        if(i==0)
                        {
                            return i;
                        }
					}
					else
					{
						// Each Time tag emits one row with the next index, starting from 1. Its
						// start is the latest Start tag or, without one, the end of the previous
						// row. With a 10 s file and tags Time 3 and Time 4, the rows are (1, 0.00,
						// 3.00) and (2, 3.00, 4.00).
						double start=0.0, length=0.0;
                        int index=1;
                        for (i = 0; i < tags.Count; i++)
						{
							if(tags[i].Chunk.CompareTo("WAV.AXML")==0)
							{
								
								//Convert End to Start
								if(tags[i].Name.CompareTo("Description")==0)
								{
                                    if (tags[i].Value.Length > 0)
                                    {
										// A Description tag changes the description of rows
										// emitted after it; earlier rows keep theirs.
										insertCommand.Parameters["@description"].Value=tags[i].Value;
                                    }
							
								}
                                else if (tags[i].Name.CompareTo("Start") == 0)
                                {
                                    start = Utils.TimeString(tags[i].Value);
                                    if (start < 0)
                                    {
                                        start = 0;
                                    }
								}
                                else if (tags[i].Name.CompareTo("Time") == 0)
                                {
									length=Utils.TimeString(tags[i].Value);
									if(length<0)
									{
										strErrors.Add("DBController.Add: "+  fileName  +" wrong AXML time = "+tags[i].Value);							
										length=0;
									}							
									if(start+length > parms.length)
									{
										length=parms.length-start;
									}
									insertCommand.Parameters["@index"].Value=index;
									index=index+1;	
									insertCommand.Parameters["@start"].Value= Math.Round(start,2).ToString("F2",System.Globalization.CultureInfo.InvariantCulture);
									insertCommand.Parameters["@length"].Value= Math.Round(length,2).ToString("F2",System.Globalization.CultureInfo.InvariantCulture);
									// The same command runs again with updated parameter values. A
									// zero result returns 0, and rows inserted earlier remain.
									i=insertCommand.ExecuteNonQuery();
									if(i==0)
									{
										return i;
									}
									start=start+length;
                                }
							}
						}
                    }
                    // Returns 1 however many region rows were inserted.
                    return 1;
                }
                else
                {

			        // Without AXML regions, the file gets one row covering its full length.
			        i =insertCommand.ExecuteNonQuery();
                    return i;
			    
                }
            }
			else if(ext.CompareTo(".mp3")==0)
			{
				// ID3v2 runs second, so its values replace ID3v1 ones.
				AddFileMP3ID3v1Parameters(insertCommand,tags);
				AddFileMP3ID3v2Parameters(insertCommand,tags);
            }
			else if(ext.CompareTo(".ogg")==0)
			{
				AddFileOggParameters(insertCommand,tags);
			}
			else if(ext.CompareTo(".aif")==0 || ext.CompareTo(".aiff")==0)
			{
                if (parms.isAifID3)
				{
					AddFileId3Parameters(insertCommand,tags);
				}
				else
				{
                    insertCommand.Parameters["@track_title"].Value = "";
				}
				
				// AIFF text chunks are read when any of the four chunk flags is set. SNDM runs
				// last and overrides them.
				if(parms.isAnno || parms.isAppl || parms.isAuth || parms.isName)
				{
					AddFileAifParameters(insertCommand,tags);
				}
				if(parms.isSNDM)
				{
					AddFileSndmParameters(insertCommand,tags);
				}
            }
			else if(ext.CompareTo(".aiff")==0)
			{
				AddFileAifParameters(insertCommand,tags);
			}
			else if(ext.CompareTo(".wma")==0 ||ext.CompareTo(".wmv") ==0 )
			{
				AddFileWmaParameters(insertCommand,tags);
			}
			else if(ext.CompareTo(".m4a")==0 || ext.CompareTo(".mp4") == 0 || ext.CompareTo(".aac")== 0)
			{
				AddFileMP4Parameters(insertCommand,tags);
			}
			else if(ext.CompareTo(".flac")==0)
			{
				AddFileFLACParameters(insertCommand,tags);
			}
				
            // This is only a blank check. A non-blank description is stored untrimmed, and a blank
            // one is replaced by the file name.
            string Desc = (string)insertCommand.Parameters["@description"].Value;
			Desc=Desc.Trim();
			if(Desc.Length==0)
			{
				insertCommand.Parameters["@description"].Value=System.IO.Path.GetFileNameWithoutExtension(fileName);
			}

             i = insertCommand.ExecuteNonQuery();
        return i;
            }
            }
			
		 	catch (Exception e)
			{
                // Any exception is recorded with the file name and yields 0; nothing is rethrown.
                strErrors.Add("DBController.Add: " + fileName + " " + e.Message);
                return 0;
            }
	}

        /// <summary>
        /// Closes the connection and drops the reference. If Close throws, the error is shown and
        /// dbConnection keeps its reference.
        /// </summary>
        public virtual void Close()
        {
            if (dbConnection != null)
            {
                try
                {
                    dbConnection.Close();
                    dbConnection = null;
                }
                catch (Exception e)
                {
                    WindowMain.ShowError("DatabaseController", "Couldn't close database", e.Message);
                }
            }
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// Replaces any file at Path with a new SQLite database holding an empty sound table. The
        /// current connection is closed first, and dbConnection stays null afterwards. Open later
        /// connects through the configured connection string, not through Path.
        /// </summary>
        public bool Create(string Path)
        {
            Close();
            try
            {
                if (System.IO.File.Exists(Path))
                {
                    // The existing file is deleted before the table is created, so its data is
                    // gone even if creation then fails.
                    System.IO.File.Delete(Path);
                }
                using (SQLiteConnection c = new SQLiteConnection(string.Format("Data Source={0}", Path)))
                {
                c.Open();
                SQLiteCommand mycommand = new SQLiteCommand();
                mycommand = c.CreateCommand();
                using (mycommand)
                {

                mycommand.CommandText = createCommandTex;

                mycommand.ExecuteNonQuery(); 
                }
                }
            }
            catch (Exception e)
            {
                // Failure is logged rather than shown, and reported as false.
                Utils.LogWrite(LogEventType.Error, string.Format("DatabaseController: Couldn't create database {0}\n{1}", Path, e.Message));
                return false;
            }

            return true;
        }
        /// <summary>
        /// Returns 0 on every path.
        /// </summary>
        public int CreateIndex(string[] sFields) 
        {

            string sIndexFields = "";
            // sIndexFields is empty here, so the early return happens only when the joined field
            // list is empty.
            if (sIndexFields.CompareTo(string.Join(",", sFields).ToLower()) == 0)
            {
                return 0;
            }
            sIndexFields = string.Join(",", sFields).ToLower();

            string sIndexFields2 =" id, folder, filename, description, sample_rate, "
            +" path, start, length, hide_me, bitrate, channels, date_added, type, cd_title, "
            +" artist, coding_history, original_date, originator_ref, originator, timecode, "
            +" category_short, category, [index], comment, episode, frame_rate, [group], "
            +" library, location, project_name, rating, tape, scene, snap_point, take, "
            +" track_title,composer,designer,publisher, genre ";

            try
            {
                DbConnection c = dbConnection;
                DbCommand mycommand = c.CreateCommand();
                return 0;
            }
            catch (Exception e)
            {
                WindowMain.ShowError("DBController.CreateIndex", "couldn't CreateIndex (sFields=" + string.Join(",", sFields) + ")", e.Message);
                return 0;
            }
        }

    /// <summary>
    /// Binds the description and then the id, because the statement uses positional placeholders.
    /// Returns the affected row count, which is 0 when no row has Id or after a shown error.
    /// </summary>
    public int UpdateDescription(int Id, string Description)
    {
		try
		{
            DbCommand cmd = clsGetConnection.GetCommand();
            cmd.Connection = dbConnection;
            cmd.CommandText = updateDescriptionCommandText;
            using (cmd)
            {
                cmd.Parameters.Add(CreateParameter("@description", DbType.String, cmd));
                cmd.Parameters.Add(CreateParameter("@id", DbType.Int32, cmd));

                cmd.Parameters["@description"].Value = Description;
                cmd.Parameters["@id"].Value = Id;

                return cmd.ExecuteNonQuery();
            }

		}
		catch(Exception e)
		{
                WindowMain.ShowError("DBController.UpdateDescription", "couldn't update record (id=" + Id.ToString() + ")", e.Message);
                return 0;
            }
    }

    /// <summary>
    /// Deletes every row and returns how many were removed. On failure the error is shown and the
    /// connection closed, so Open must be called again before further use.
    /// </summary>
    public int deleteAllRecords()
    {
        Int32 recordCount = 0;
        try
        {
            DbCommand cmd = clsGetConnection.GetCommand();
            cmd.Connection = dbConnection;
            cmd.CommandText = "delete from sound";
            using (cmd)
            {
                return cmd.ExecuteNonQuery();
            }

        }
        catch (Exception e)
        {
            WindowMain.ShowError("DBController.deleteAllRecords", "", e.Message);
            dbConnection.Close();
            return recordCount;


        }



    }
    /// <summary>
    /// Because id is the primary key, this returns 1 when the row existed and 0 when it did not or
    /// when an error was shown.
    /// </summary>
    public int Delete(int Id)
    {
		try
		{
            DbCommand cmd = clsGetConnection.GetCommand();
            cmd.Connection = dbConnection;
            cmd.CommandText = deleteCommandText;
            using (cmd)
            {

                cmd.Parameters.Add(CreateParameter("id", DbType.Int32, cmd));
                cmd.Parameters["id"].Value = Id;
                return cmd.ExecuteNonQuery();
            }

		}
		catch(Exception e)
		{
                WindowMain.ShowError("DBController.Delete", "couldn't delete record (id=" + Id.ToString() + ")", e.Message);
                return 0;
            }
    }

    /// <summary>
    /// Deletes the first count ids in one statement. For count 3 and ids 4, 7, 9 the text is
    /// "DELETE FROM sound WHERE id IN(4, 7, 9);". The ids are integers, so the appended text holds
    /// only digits, minus signs and separators.
    /// </summary>
    public int Delete(int count, Int32[] Ids)
    {
		string cmd=deleteBatchCommandText;

        // The list is built before the try. A count larger than Ids.Length throws to the caller. A
        // count of 0 leaves the list unclosed, so execution fails, the error is shown and 0 is
        // returned.
        for(int i=0;i<count;i++)
		{
			cmd+= (i==count-1)?Ids[i].ToString()+");":Ids[i].ToString()+", ";
		}

		try
		{
            DbCommand mycommand = clsGetConnection.GetCommand();
            mycommand.Connection = dbConnection;
            mycommand.CommandText = cmd;
            using (mycommand)
            {
                return mycommand.ExecuteNonQuery();
            }
		}
		catch(Exception e)
		{
                WindowMain.ShowError("DBController.Delete", "couldn't delete records", e.Message);
                return 0;
            }
    }

        /// <summary>
        /// Returns the number of rows removed by removeDuplicatesCommandText, or 0 after a shown
        /// error.
        /// </summary>
        public int RemoveDuplicates()
    {
		try
		{
            DbCommand cmd = clsGetConnection.GetCommand();
            cmd.Connection = dbConnection;
            cmd.CommandText = removeDuplicatesCommandText;
            using (cmd)
            {
                return cmd.ExecuteNonQuery();

            }
		}
		catch(Exception e)
		{
			WindowMain.ShowError("DBController.RemoveDuplicates","couldn't remove duplicates",e.Message);
            return 0;
		}
    }

    /// <summary>
    /// Points the row at a new file. name is reduced to its file name, length is written with two
    /// invariant decimals and type becomes WAVE. folder and path are not changed.
    /// </summary>
    public int UpdateFilename(int Id, string name, double length, int channels)
    {
        try
        {
            DbCommand cmd = clsGetConnection.GetCommand();
            cmd.Connection = dbConnection;
            cmd.CommandText = updateFilenameCommandText;
            using (cmd)
            {
                cmd.Parameters.Add(CreateParameter("id", DbType.Int32, cmd));
                cmd.Parameters.Add(CreateParameter("channels", DbType.Int32, cmd));
                cmd.Parameters.Add(CreateParameter("length", DbType.String, cmd));
                cmd.Parameters.Add(CreateParameter("filename", DbType.String, cmd));
                cmd.Parameters["id"].Value = Id;
                cmd.Parameters["length"].Value = length.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
                cmd.Parameters["channels"].Value = (Int32)channels;
                cmd.Parameters["filename"].Value = System.IO.Path.GetFileName(name);
                return cmd.ExecuteNonQuery();
            }
        }
        catch (Exception e)
        {
            WindowMain.ShowError("DBController.UpdateFilename", "couldn't update record (id=" + Id.ToString() + ")", e.Message);
            return 0;
        }
    }

    /// <summary>
    /// Sets hide_me to 1 on every row whose column field equals value, and returns the row count.
    /// Folder values are first rewritten from a drive prefix to the volume-serial form, and start
    /// and length are refused. A field name that is not a single word is refused before it reaches
    /// the SQL text.
    /// </summary>
    public int HideEntitiesWith(string field, string value)
    {
            //hide all items from the list in respect of the selected context menu item
        
        string fieldname = ( field.ToLower().CompareTo("index") == 0  || field.ToLower().CompareTo("group") == 0 )
            ? String.Format("[{0}]", field)
            : field;//because index is a keyword
		
		// Lower-casing makes the later name comparisons case-insensitive, so "Index" becomes
		// "[index]".
		fieldname=fieldname.ToLower();

            string itemvalue=value;

            if (fieldname.CompareTo("folder") == 0)
            {
                // Maps each mounted volume's serial key, such as "<-1234>::\", to its drive. For a
                // repeated serial, the last drive listed wins. The shared volume list is locked
                // while it is read.
                System.Collections.Generic.Dictionary<string, string> dict = new System.Collections.Generic.Dictionary<string, string>();
                lock (WindowMain.volumes)
                {
                    foreach (MountedVolume vol in WindowMain.volumes)
                    {
                        string dictkey = "<-" + vol.Serial + ">::\\";
                        if (dict.ContainsKey(dictkey))
                        {
                            dict[dictkey] = vol.Drive;
                        }
                        else
                        {
                            dict.Add("<-" + vol.Serial + ">::\\", vol.Drive);
                        }
                    }
                }
                //Remove any serial numbers
                foreach (KeyValuePair<string, string> kvp in dict)
                {
                    // The first entry met whose drive starts the value is used. Replace swaps
                    // every occurrence of that drive text, so with drive "E:\" and serial 1234,
                    // "E:\Sounds" becomes "<-1234>::\Sounds".
                    if (value.StartsWith(kvp.Value))
                    {
                        itemvalue = value.Replace(kvp.Value, kvp.Key);//find and repalce only done once
                        break;
                    }
                }
		}

		// Only word characters, optionally in brackets, pass this check. The name is formatted
		// into the SQL text, so anything else returns 0 here.
		if (!System.Text.RegularExpressions.Regex.IsMatch(fieldname, @"^\[?\w+\]?$"))
		{
			return 0;
		}
		
		// {0} gets the column as SQL text and {1} the bare name for the parameter, so "[group]"
		// gives "WHERE [group]=:group".
		string sql=string.Format(hideContextMenuCommandText,fieldname,fieldname.Trim('[', ']'));
		fieldname = fieldname.Trim('[', ']');
			try
			{
                DbCommand cmd = clsGetConnection.GetCommand();
                cmd.Connection = dbConnection;
                cmd.CommandText = sql;

                using (cmd)
                {
                    // start and length return 0 without executing the statement.
                    if (fieldname.CompareTo("start") == 0 || fieldname.CompareTo("length") == 0)
                    {
				        //do nothing - this occurence can only happen with show all
                        return 0;
                    }
                    else if (fieldname.CompareTo("hide_me") == 0 || fieldname.CompareTo("channels") == 0 || fieldname.CompareTo("sample_rate") == 0 || fieldname.CompareTo("index") == 0 || fieldname.CompareTo("rating") == 0 || fieldname.CompareTo("snap_point") == 0)
                    {
                        // Integer columns get an Int32 parameter, though the value assigned is
                        // still the string passed in.
                        cmd.Parameters.Add(CreateParameter(fieldname, DbType.Int32, cmd));
                    }
                    else
                    {
                        cmd.Parameters.Add(CreateParameter(fieldname, DbType.String, cmd));
                    }

                    cmd.Parameters[fieldname].Value = itemvalue;

                    return cmd.ExecuteNonQuery();
                }

			}
			catch(Exception e)
			{
				WindowMain.ShowError("DBController.HideEntitiesWith",e.Message);
				return 0;
            }
    }

    /// <summary>
    /// Same steps as HideEntitiesWith, but sets hide_me to 0 on the matching rows.
    /// </summary>
    public int ShowEntitiesWith(string field, string value)
    {
        //show all items from the list in respect of the selected context menu item

        string fieldname = (field.ToLower().CompareTo("index") == 0 || field.ToLower().CompareTo("group") == 0)
            ? String.Format("[{0}]", field)
            : field;//because index is a keyword

        fieldname = fieldname.ToLower();

        string itemvalue = value;

        if (fieldname.CompareTo("folder") == 0)
        {
            System.Collections.Generic.Dictionary<string, string> dict = new System.Collections.Generic.Dictionary<string, string>();
            lock (WindowMain.volumes)
            {
                foreach (MountedVolume vol in WindowMain.volumes)
                {
                    string dictkey = "<-" + vol.Serial + ">::\\";
                    if (dict.ContainsKey(dictkey))
                    {
                        dict[dictkey] = vol.Drive;
                    }
                    else
                    {
                        dict.Add("<-" + vol.Serial + ">::\\", vol.Drive);
                    }
                }
            }
            //Remove any serial numbers
            foreach (KeyValuePair<string, string> kvp in dict)
            {
                if (value.StartsWith(kvp.Value))
                {
                    itemvalue = value.Replace(kvp.Value, kvp.Key);//find and repalce only done once
                    break;
                }
            }
        }

        if (!System.Text.RegularExpressions.Regex.IsMatch(fieldname, @"^\[?\w+\]?$"))
        {
            return 0;
        }

        string sql = string.Format(showContextMenuCommandText, fieldname, fieldname.Trim('[', ']'));
        fieldname = fieldname.Trim('[', ']');
        try
        {
            DbCommand cmd = clsGetConnection.GetCommand();
            cmd.Connection = dbConnection;
            cmd.CommandText = sql;

            using (cmd)
            {
                if (fieldname.CompareTo("start") == 0 || fieldname.CompareTo("length") == 0)
                {
				    //do nothing - this occurence can only happen with show all
                    return 0;
                }
                else if (fieldname.CompareTo("hide_me") == 0 || fieldname.CompareTo("channels") == 0 || fieldname.CompareTo("sample_rate") == 0 || fieldname.CompareTo("index") == 0 || fieldname.CompareTo("rating") == 0 || fieldname.CompareTo("snap_point") == 0)
                {
                    cmd.Parameters.Add(CreateParameter(fieldname, DbType.Int32, cmd));
                }
                else
                {
                    cmd.Parameters.Add(CreateParameter(fieldname, DbType.String, cmd));
                }

                cmd.Parameters[fieldname].Value = itemvalue;

                return cmd.ExecuteNonQuery();
            }

        }
        catch (Exception e)
        {
            WindowMain.ShowError("DBController.ShowEntitiesWith", e.Message);
            return 0;
        }
    }

        /// <summary>
        /// Same steps as HideEntitiesWith, but deletes the matching rows and returns how many were
        /// removed.
        /// </summary>
        public int RemoveEntitiesWith(string field, string value)
        {
            	//delete all items from the list in respect of the selected context menu item

            string fieldname = (field.ToLower().CompareTo("index") == 0 || field.ToLower().CompareTo("group") == 0)
               ? String.Format("[{0}]", field)
               : field;//because index is a keyword

            fieldname = fieldname.ToLower();


            string itemvalue = value;

            if (fieldname.CompareTo("folder") == 0)
            {
                System.Collections.Generic.Dictionary<string, string> dict = new System.Collections.Generic.Dictionary<string, string>();


                lock (WindowMain.volumes)
                {
                    foreach (MountedVolume vol in WindowMain.volumes)
                    {
                        string dictkey = "<-" + vol.Serial + ">::\\";
                        if (dict.ContainsKey(dictkey))
                        {
                            dict[dictkey] = vol.Drive;
                        }
                        else
                        {
                            dict.Add("<-" + vol.Serial + ">::\\", vol.Drive);
                        }
                    }
                }
                //Remove any serial numbers
                foreach (KeyValuePair<string, string> kvp in dict)
                {
                    if (value.StartsWith(kvp.Value))
                    {
                        itemvalue = value.Replace(kvp.Value, kvp.Key);//find and repalce only done once
                        break;
                    }
                }


            }

            if (!System.Text.RegularExpressions.Regex.IsMatch(fieldname, @"^\[?\w+\]?$"))
            {
                return 0;
            }

            string sql = string.Format(deleteContextMenuCommandText, fieldname, fieldname.Trim('[', ']'));
            fieldname = fieldname.Trim('[', ']');
            try
            {

                DbCommand cmd = clsGetConnection.GetCommand();
                cmd.Connection = dbConnection;
                cmd.CommandText = sql;

                using (cmd)
                {
                    if (fieldname.CompareTo("start") == 0 || fieldname.CompareTo("length") == 0)
                    {
				        //do nothing - this occurence can only happen with show all
                        return 0;
                    }
                    else if (fieldname.CompareTo("hide_me") == 0 || fieldname.CompareTo("channels") == 0 || fieldname.CompareTo("sample_rate") == 0 || fieldname.CompareTo("index") == 0 || fieldname.CompareTo("rating") == 0 || fieldname.CompareTo("snap_point") == 0)
                    {
                        cmd.Parameters.Add(CreateParameter(fieldname, DbType.Int32, cmd));
                    }
                    else
                    {
                        cmd.Parameters.Add(CreateParameter(fieldname, DbType.String, cmd));
                    }

                    cmd.Parameters[fieldname].Value = itemvalue;

                    return cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                WindowMain.ShowError("DBController.RemoveEntitiesWith", e.Message);
                return 0;
            }
        }

        /// <summary>
        /// Returns the folder of the row with this id, binding the id as a string. When no row
        /// matches, ExecuteScalar yields null and the ToString call throws, so the catch shows an
        /// error and returns an empty string.
        /// </summary>
        public string GetFolderById(string id)
        {
            string sql = string.Format(folderSelectCommand,
                ":id");
            string result = "";
            try
            {
                DbCommand cmd = clsGetConnection.GetCommand();
                cmd.Connection = dbConnection;
                cmd.CommandText = sql;
                using (cmd)
                {
                    cmd.Parameters.Add(CreateParameter("id", DbType.String, cmd));
                    cmd.Parameters["id"].Value = id;

                    result = cmd.ExecuteScalar().ToString();
                }
                return result;
            }
            catch (Exception e)
            {
                WindowMain.ShowError("DBController.GetFolderById", e.Message);
                return "";
            }
        }

        /// <summary>
        /// Stores the Start text exactly as passed, with no number formatting applied here. Returns
        /// the affected row count.
        /// </summary>
        public int UpdateStart(int Id, string Start)
        {
            try
            {
                DbCommand cmd = clsGetConnection.GetCommand();
                cmd.Connection = dbConnection;
                cmd.CommandText = updateStartCommandText;
                using (cmd)
                {
                    cmd.Parameters.Add(CreateParameter("id", DbType.Int32, cmd));
                    cmd.Parameters.Add(CreateParameter("start", DbType.String, cmd));

                    cmd.Parameters["id"].Value = Id;
                    cmd.Parameters["start"].Value = Start;

                    return cmd.ExecuteNonQuery();
                }

            }
            catch (Exception e)
            {
                WindowMain.ShowError("DBController.UpdateStart", "couldn't update record (id=" + Id.ToString() + ")", e.Message);
                return 0;
            }
        }

        /// <summary>
        /// Stores the Length text exactly as passed and returns the affected row count.
        /// </summary>
        public int UpdateLength(int Id, string Length)
        {
            try
            {
                DbCommand cmd = clsGetConnection.GetCommand();
                cmd.Connection = dbConnection;
                cmd.CommandText = updateLengthCommandText;
                using (cmd)
                {
                    cmd.Parameters.Add(CreateParameter("id", DbType.Int32, cmd));
                    cmd.Parameters.Add(CreateParameter("length", DbType.String, cmd));

                    cmd.Parameters["id"].Value = Id;
                    cmd.Parameters["length"].Value = Length;

                    return cmd.ExecuteNonQuery();
                }

            }
            catch (Exception e)
            {
                WindowMain.ShowError("DBController.UpdateLength", "couldn't update record (id=" + Id.ToString() + ")", e.Message);
                return 0;
            }
        }
    /// <summary>
    /// Returns the stored start text. A missing row makes ExecuteScalar return null, so the error
    /// path runs and an empty string comes back.
    /// </summary>
    public string SelectStart(int Id)
    {
		try
		{
            DbCommand cmd = clsGetConnection.GetCommand();
            cmd.Connection = dbConnection;
            cmd.CommandText = SelectStartCommandText;
            using (cmd)
            {

                cmd.Parameters.Add(CreateParameter("id", DbType.Int32, cmd));
                cmd.Parameters["id"].Value = Id;

                return cmd.ExecuteScalar().ToString(); 
            }

		}
		catch(Exception e)
		{
                WindowMain.ShowError("DBController.SelectStart", "couldn't select record (id=" + Id.ToString() + ")", e.Message);
                return "";
            }
    }

    /// <summary>
    /// Same as SelectStart, for the length column.
    /// </summary>
    public string SelectLength(int Id)
    {
		try
		{
            DbCommand cmd = clsGetConnection.GetCommand();
            cmd.Connection = dbConnection;
            cmd.CommandText = SelectLengthCommandText;
            using (cmd)
            {
                cmd.Parameters.Add(CreateParameter("id", DbType.Int32, cmd));
                cmd.Parameters["id"].Value = Id;

                return cmd.ExecuteScalar().ToString();
            }
        }
		catch(Exception e)
		{
                WindowMain.ShowError("DBController.SelectLength", "couldn't select record (id=" + Id.ToString() + ")", e.Message);
                return "";
            }
    }

    /// <summary>
    /// Returns the sorted, distinct, non-empty values of one column. Empty, "all" and the combined
    /// description modes give an empty list. Spaces become underscores, so "Project Name" reads
    /// [Project_Name], which SQLite matches without regard to case. Database errors are not caught
    /// here and reach the caller.
    /// </summary>
    public List<string> GetUnique(string field)
    {
        List<string> ret = new List<string>();

        switch (field.ToLower())
        {
        case "":
            return ret;
        case "all":
            return ret;
        case "description+filename":
            return ret;
        case "description+filename+folder":
            return ret;
        case "description+filename+category":
            return ret;
        }

        field = field.Replace(" ", "_");
        // Same single-word check as HideEntitiesWith, since the name is placed into the SQL text.
        if (!System.Text.RegularExpressions.Regex.IsMatch(field, @"^\[?\w+\]?$"))
        {
            return ret;
        }
        Dictionary<string, string> d = new Dictionary<string, string>();

        // Bracket quoting lets keyword columns such as index and group be read.
        string sql = "SELECT [" + field.Trim('[', ']') + "] FROM sound";
        DbCommand cmd = clsGetConnection.GetCommand();
        cmd.Connection = dbConnection;
        cmd.CommandText = sql;
        using (cmd)
        {
            using (DbDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    // NULL values arrive as DBNull, whose text is empty, so they are skipped along
                    // with empty strings.
                    string v = reader[0].ToString();
                    if (v.Length > 0 && !d.ContainsKey(v))
                    {
                        d.Add(v, "");
                    }
                }
            }
        }


        // The dictionary keys supply distinct values, and sorting uses the default string
        // comparer.
        ret = new List<string>(d.Keys);
        ret.Sort();
        return ret;
    }

        /// <summary>
        /// Creates a named, typed parameter but neither gives it a value nor adds it to the
        /// command; callers do both.
        /// </summary>
        public DbParameter CreateParameter(string name, DbType type, DbCommand cmd)
        {

            DbParameter dbp = cmd.CreateParameter();
            dbp.ParameterName = name;
            dbp.DbType = type;
            return dbp;
        }

        /// <summary>
        /// Counts server connections with SHOW CONNECTIONS, but only over an ODBC connection; other
        /// connection types return 1. An exception shows a message box and returns 1000.
        /// </summary>
        public int numberOfConnections()
        {
            int retValue = 0;


            try
            {

                //Check for OpenConnection property
                DbCommand cmd = clsGetConnection.GetCommand();
                cmd.CommandText = "SHOW CONNECTIONS;";

                // Without its own connection, this uses a new one from clsGetConnection, which is
                // not stored on this object.
                if (this.dbConnection == null)
                {
                    cmd.Connection = clsGetConnection.GetConnection();
                }
                else
                {
                    cmd.Connection = this.dbConnection;
                }
                // The query path is chosen by the runtime type name of the connection.
                string connectionType = cmd.Connection.GetType().ToString();


                if (connectionType == "System.Data.Odbc.OdbcConnection")
                {
                    System.Data.DataTable c = new DataTable();
                    System.Data.Odbc.OdbcDataAdapter dataAdapter = new System.Data.Odbc.OdbcDataAdapter((System.Data.Odbc.OdbcCommand)(object)cmd);
                    dataAdapter.Fill(c);
                    retValue = c.Rows.Count;



                }
                else
                {
                    //can't work out a test unless we switch databases inwhich case Connection isn't null
                    return 1;

                }
            }
            catch (Exception e)
            {
                retValue = 1000;

                System.Windows.Forms.MessageBox.Show(e.Message);
            }

            return retValue;
        }

        /// <summary>
        /// True when the counted connections exceed the allowed ones. For non-ODBC connections this
        /// compares 1 with 10000 and gives false, unless one of the queries throws.
        /// </summary>
        public bool checkNumberOfConnections()
        {
           return numberOfConnections() > getAllowedConnections() ;
        }

        /// <summary>
        /// Over ODBC, returns the server's max_allowed_connections from SHOW DETAILED STATISTICS,
        /// or 10000 when that value is "unlimited". Non-ODBC connections also give 10000. It
        /// returns 3 when the row is missing or when anything throws, after a message box.
        /// </summary>
        public int getAllowedConnections()
        {
            int retValue = 3; //free zeocube defaults to 3 but we need to test this

            //we need this because SQLite will run over whatever Maximum connections are allocated and the database server can't free them.
            try
            {

                //Check for OpenConnection property
                DbCommand cmd = clsGetConnection.GetCommand();
                cmd.CommandText = "SHOW DETAILED STATISTICS;";

                if (this.dbConnection == null)
                {
                    cmd.Connection = clsGetConnection.GetConnection();
                }
                else
                {
                    cmd.Connection = this.dbConnection;
                }
                string connectionType = cmd.Connection.GetType().ToString();


                if (connectionType == "System.Data.Odbc.OdbcConnection")
                {
                    System.Data.DataTable c = new DataTable();
                    System.Data.Odbc.OdbcDataAdapter dataAdapter = new System.Data.Odbc.OdbcDataAdapter((System.Data.Odbc.OdbcCommand)(object)cmd);
                    dataAdapter.Fill(c);
                    if (c.Rows.Count != 0)
                    {
                        // Exactly one matching row is required; zero or several keep the default
                        // of 3.
                        System.Data.DataRow[] r = c.Select("key='max_allowed_connections'");
                        if (r.Length == 1)
                        {
                            string value = Convert.ToString(r[0]["value"]);
                            if (value.ToLower() == "unlimited")
                            {
                                retValue = 10000;//lets call this the lust 10000 connections :)
                            }
                            else
                            {
                                retValue = Convert.ToInt32(r[0]["value"]);
                            }
                        }
                    }
                }
                else
                {
                    retValue = 10000;

                }
            }
            catch (Exception e)
            {

                System.Windows.Forms.MessageBox.Show(e.Message);
            }

            return retValue;
        }

        /// <summary>
        /// Sends a server command that sets the ping timeout to 0. It uses dbConnection when set
        /// and a new connection otherwise. Failures are logged and otherwise ignored.
        /// </summary>
        public void setTimeOut()
        {

            try { 
                DbCommand cmd = clsGetConnection.GetCommand();
                cmd.CommandText = "SET PING TIMEOUT TO 0;";
             
                if (this.dbConnection == null)
                {
                    cmd.Connection = clsGetConnection.GetConnection();
                }
                else
                {
                    cmd.Connection = this.dbConnection;
                }
                 cmd.ExecuteNonQuery();

            }
            catch (Exception e) 
            {
                Utils.LogWrite(LogEventType.Error, string.Format("DatabaseController: setTimeOut {0}\n{1}", "", e.Message));
                         
            }



        }
        /// <summary>
        /// Returns the sorted, distinct, non-empty folder values. It calls Open itself first. On a
        /// query error it shows the error, closes the connection and returns an empty list, because
        /// ret is filled only after reading finishes.
        /// </summary>
        public List<string> GetHDIds()
        {
            List<string> ret = new List<string>();
            Dictionary<string, string> d = new Dictionary<string, string>();
            string sql = "SELECT distinct folder FROM sound";

            DbCommand cmd = clsGetConnection.GetCommand();
            cmd.CommandText = sql;
            Open();
            // If Open failed, a separate connection from clsGetConnection is used for this query.
            if (this.dbConnection == null)
            {
                cmd.Connection = clsGetConnection.GetConnection();
            }
            else
            {
                cmd.Connection = this.dbConnection;
            }


            {
                try
                {
                    using (cmd)
                    {
                        using (DbDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string v = reader[0].ToString();
                                if (v.Length > 0 && !d.ContainsKey(v))
                                {
                                    d.Add(v, "");
                                }
                            }
                        }

                    }

                    ret = new List<string>(d.Keys);
                    ret.Sort();
                    return ret;

                }
                catch (Exception e)
                {
                    WindowMain.ShowError("DBController.GetHDIds", "couldn't select records", e.Message);
                    Close();
                    return ret;
                }
            }
        }
    }

}
