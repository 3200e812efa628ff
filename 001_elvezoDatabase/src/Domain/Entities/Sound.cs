/*
 * Maps one row of the "sound" table: a file's path, audio format and a long list of text metadata
 * columns, usable by EF Core and sqlite-net alike. Besides the default constructor, which fills in
 * empty values, the class copies values by property name through reflection, from an FTSSound or
 * from another Sound with or without its key. Every copy goes through SetValue, which finds the
 * property by exact name and converts the value to that property's type; GetValue reads one the
 * same way, and IsContains builds on it to test a text column for several substrings at once.
 */
using SQLite;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Reflection;
using Base = elvezo.Database.Domain.Base;

namespace elvezo.Database.Domain.Entities
{
    [System.ComponentModel.DataAnnotations.Schema.Table("sound")]
    [SQLite.Table("sound")]
    public class Sound : Base.EntityBase
    {
        /// <summary>
        /// Strings start empty and numbers zero so a new sound has no null in most columns; user1
        /// to user8 are not set and stay null, and date_added gets the local date formatted
        /// year-month-day.
        /// </summary>
        public Sound()
        {
            id = null;
            path = "";
            filename = "";
            description = "";
            length = 0;
            bit_depth = 0;
            channels = 0;
            date_added = DateTime.Now.ToString("yyyy-MM-dd");
            sample_rate = 0;
            type = "";

            cd_title = "";
            artist = "";
            coding_history = "";
            original_date = "";
            originator_ref = "";
            originator = "";
            timecode = 0;
            subcategory = "";
            category = "";
            comments = "";
            episode = "";
            frame_rate = "";
            group = "";
            library = "";
            location = "";
            project_name = "";
            rating = 0;
            tape = "";
            scene = "";
            sync_point = 0;
            take = "";
            track_title = "";
            composer = "";
            designer = "";
            publisher = "";
            folder = "";
            genre = "";
            keywords = "";
            copyright = "";
            recordist = "";
            manufacturer = "";
            notes = "";
            microphone = "";
            directory = "";
            origination_time = "";
            unique_id = "";
            bpm = 0;
            mood = "";
            short_id = "";
            cue_number = 0;
            style = "";
            markers = "";
            is_edited = 0;
            is_split = 0;
            is_cloudpack = 0;
            dummy = "a";
        }

        /// <summary>
        /// Builds a sound from a full-text-search row: each public property of v whose name also
        /// exists on Sound is copied through SetValue, and RowId becomes id. The default
        /// constructor does not run here, so any column FTSSound lacks stays null, date_added
        /// included.
        /// </summary>
        public Sound(FTSSound v)
        {
            Type type = (v.GetType());
            PropertyInfo[] properties = type.GetProperties();
            foreach (PropertyInfo info in properties)
            {
                if (info.Name == "RowId")
                {
                    // RowId is cast directly, so its boxed value must be a long or null; a boxed
                    // int would throw InvalidCastException.
                    id = (long?)info.GetValue(v);
                    continue;
                }
                var src = GetType().GetProperty(info.Name);
                if (src != null)
                    SetValue(info.Name, info.GetValue(v));
            }
        }

        /// <summary>
        /// Overwrites every property of this sound with the matching value from the other, nulls
        /// included, except id, so this object keeps its own key.
        /// </summary>
        public void CopyWithoutId(Sound sound)
        {
            Type type = (sound.GetType());
            PropertyInfo[] properties = type.GetProperties();
            foreach (PropertyInfo info in properties)
            {
                if (info.Name == "id") continue;

                var src = GetType().GetProperty(info.Name);
                if (src != null)
                    SetValue(info.Name, info.GetValue(sound));
            }
        }

        /// <summary>
        /// Same as CopyWithoutId but also copies id, so this object ends up carrying the other
        /// row's key.
        /// </summary>
        public void Copy(Sound sound)
        {
            Type type = (sound.GetType());
            PropertyInfo[] properties = type.GetProperties();
            foreach (PropertyInfo info in properties)
            {
                var src = GetType().GetProperty(info.Name);
                if (src != null)
                    SetValue(info.Name, info.GetValue(sound));
            }
        }

        /// <summary>
        /// Property names match case-sensitively; an unknown name returns null, the same as a
        /// property whose value is null.
        /// </summary>
        public object GetValue(string field)
        {
            PropertyInfo prop = GetType().GetProperty(field);

            // Access the value of the property
            if (prop != null)
                return prop.GetValue(this);
            else
                return null;
        }

        public void SetValue(string field, object value)
        {
            PropertyInfo prop = GetType().GetProperty(field);
            // An unknown field name is ignored without error.
            if (prop == null) return;
            // Nullable columns are unwrapped to their underlying type so Convert.ChangeType has a
            // concrete target: the string "48000" written to sample_rate becomes the long 48000,
            // and a boxed int 2 for channels becomes the long 2. A value that can't convert, such
            // as "abc" for a number, throws; null is stored as null without conversion.
            Type? propType = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;

            object? convertValue = value == null ? null : Convert.ChangeType(value, propType);
            // Access the value of the property
            if (prop != null)
                prop.SetValue(this, convertValue, null);
        }

        /// <summary>
        /// Check if field contains array of strings (case-insensitive)
        /// </summary>
        /// <param name="field">name of the field</param>
        /// <param name="values">array of strings to be checked</param>
        public bool IsContains(string field, string[] values)
        {
            // The value is cast to string, so the field must be a text column: a numeric column
            // throws InvalidCastException, while an unknown name or a null value returns false.
            var v = (string?)GetValue(field);
            if (v == null) return false;
            // Every value must occur, compared after lowercasing both sides: for description "Door
            // Slam Heavy", {"door", "heavy"} gives true and {"door", "light"} gives false. An
            // empty values array leaves rc true.
            var rc = true;
            foreach (var item in values)
            {
                if (!v.ToLower().Contains(item.ToLower()))
                {
                    rc = false;
                    break;
                }
            }

            return rc;
        }


        /// <summary>
        /// id starts null so the database assigns it on insert; Copy and the FTSSound constructor
        /// overwrite it, CopyWithoutId never does.
        /// </summary>
        [PrimaryKey, AutoIncrement, Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]

        public long? id { get; set; } = null;
        [Required]

        public string path { get; set; }
        [Required]

        public string filename { get; set; }
        [Required]

        public string description { get; set; }
        [Required]

        public double? length { get; set; }
        [Required]

        public long? bit_depth { get; set; }
        [Required]

        public long? channels { get; set; }
        [Required]

        public string date_added { get; set; }
        [Required]

        public long? sample_rate { get; set; }
        [Required]

        public string type { get; set; }

        public string cd_title { get; set; }

        public string artist { get; set; }

        public string coding_history { get; set; }

        public string original_date { get; set; }

        public string originator_ref { get; set; }

        public string originator { get; set; }

        public long? timecode { get; set; }

        public string subcategory { get; set; }

        public string category { get; set; }

        public string comments { get; set; }

        public string episode { get; set; }

        public string frame_rate { get; set; }

        public string group { get; set; }

        public string library { get; set; }

        public string location { get; set; }

        public string project_name { get; set; }

        public long? rating { get; set; }

        public string tape { get; set; }

        public string scene { get; set; }

        public long? sync_point { get; set; }

        public string take { get; set; }

        public string track_title { get; set; }

        public string composer { get; set; }

        public string designer { get; set; }

        public string publisher { get; set; }
        [Required]

        public string folder { get; set; }

        public string genre { get; set; }

        public string keywords { get; set; }

        public string copyright { get; set; }

        public string recordist { get; set; }

        public string manufacturer { get; set; }

        public string notes { get; set; }

        public string microphone { get; set; }

        public string directory { get; set; }

        public string origination_time { get; set; }

        public string unique_id { get; set; }

        public double? bpm { get; set; }

        public string mood { get; set; }

        public string short_id { get; set; }

        public long? cue_number { get; set; }

        public string style { get; set; }

        public string markers { get; set; }

        public long? is_edited { get; set; }

        public long? is_split { get; set; }

        public long? is_cloudpack { get; set; }

        public string user1 { get; set; }

        public string user2 { get; set; }

        public string user3 { get; set; }

        public string user4 { get; set; }

        public string user5 { get; set; }

        public string user6 { get; set; }

        public string user7 { get; set; }

        public string user8 { get; set; }

        public string dummy { get; set; }
    }
}
