/*
 * Entity for the sound table, holding one audio file's technical and descriptive metadata, plus
 * reflection helpers that move values by property name. One constructor fills the fields with
 * empty strings, zeros and the current date. The other copies a v_sound row from FTSSound. Copy
 * and CopyWithoutId overwrite this object from another Sound. All copying goes through SetValue,
 * which converts each value to the target property's type. GetValue feeds IsContains, which does
 * case-insensitive matching of several terms against any named string field.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using elvezo.Database.Domain.Base;
using System.Reflection;

namespace elvezo.Database.Domain.Entities;

using SQLite;

[System.ComponentModel.DataAnnotations.Schema.Table("sound")]
[SQLite.Table("sound")]
public class Sound: EntityBase
{
    /// <summary>
    /// id stays null so the database generates it on insert. user1 to user8 are not set here and
    /// start as null, unlike the other string fields.
    /// </summary>
    public Sound()
    {
        this.id          = null;
        this.path        = "";
        this.filename    =  "";
        this.description =  "";
        this.length      =  0.0;
        this.bit_depth   =  0;
        this.channels    =  0;
        // Built from the local clock, not UTC, as year-month-day text, so dates sort correctly as
        // strings.
        this.date_added  =  DateTime.Now.ToString("yyyy-MM-dd");
        this.sample_rate =  0;
        this.type        =  "";
        this.cd_title    =  "";
        this.artist      =  "";    
        this.coding_history =  "";
        this.original_date =  "";
        this.originator_ref =  "";
        this.originator    =  "";
        this.timecode      =  0;
        this.subcategory   =  "";
        this.category      =  "";
        this.comments      =  "";
        this.episode       =  "";
        this.frame_rate    =  "";
        this.group         =  "";
        this.library       =  "";
        this.location      =  "";
        this.project_name  =  "";
        this.rating        =  0;
        this.tape          =  "";
        this.scene         =  "";
        this.sync_point    =  0;
        this.take          =  "";
        this.track_title   =  "";
        this.composer      =  "";
        this.designer      =  "";
        this.publisher     =  ""; 
        this.folder        =  "";
        this.genre         =  "";
        this.keywords      =  "";
        this.copyright     =  "";
        this.recordist     =  ""; 
        this.manufacturer  =  ""; 
        this.notes         =  ""; 
        this.microphone     =  ""; 
        this.directory      =  ""; 
        this.origination_time = ""; 
        this.unique_id      =  ""; 
        this.bpm            =  0.0; 
        this.mood           =  ""; 
        this.short_id       =  ""; 
        this.cue_number     =  0; 
        this.style          =  ""; 
        this.markers        =  ""; 
        this.is_edited      =  0;
        this.is_split       =  0;
        this.is_cloudpack   =  0;
        this.dummy        = "a";
    }
    /// <summary>
    /// Walks FTSSound's public properties. RowId goes to id; every other name that Sound also
    /// declares is passed through SetValue, and names Sound lacks are skipped. A null column in v
    /// stays null here, because SetValue passes null through unconverted.
    /// </summary>
    public Sound(FTSSound v)
    {
        foreach (PropertyInfo p in v.GetType().GetProperties())
        {
            if (p.Name == "RowId")
            {
                // Both sides are long?, so a direct cast is enough and no conversion is needed.
                this.id = (long?)p.GetValue(v);
            }
            else if (this.GetType().GetProperty(p.Name) != null)
            {
                SetValue(p.Name, p.GetValue(v));
            }
        }

    }
    /// <summary>
    /// Copies every property name shared with sound except id, so this object keeps its own key
    /// while taking all other values. Null values in sound overwrite non-null ones here.
    /// </summary>
    public void CopyWithoutId(Sound sound)
    {
        foreach (PropertyInfo p in sound.GetType().GetProperties())
        {
            if (p.Name == "id")
            {
                continue;
            }
            if (this.GetType().GetProperty(p.Name) != null)
            {
                SetValue(p.Name, p.GetValue(sound));
            }
        }
    }
    /// <summary>
    /// Like CopyWithoutId but also takes sound's id, so afterwards both objects carry the same row
    /// key.
    /// </summary>
    public void Copy(Sound sound)
    {
        foreach (PropertyInfo p in sound.GetType().GetProperties())
        {
            if (this.GetType().GetProperty(p.Name) != null)
            {
                SetValue(p.Name, p.GetValue(sound));
            }
        }
    }
    [PrimaryKey,AutoIncrement,Key,DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public long? id { get; set; }
    [Required]public string path { get; set; }
    [Required]public string filename { get; set; }
    [Required]public string description { get; set; }
    [Required]public double? length { get; set; }
    [Required]public long? bit_depth { get; set; }
    [Required]public long? channels { get; set; }
    [Required]public string date_added { get; set; }
    [Required]public long? sample_rate { get; set; }
    [Required]public string type { get; set; }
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
    [Required]public string folder { get; set; }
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
    /// <summary>
    /// Looks up the property by exact, case-sensitive name. It returns null both for an unknown
    /// name and for a property whose value is null, so callers cannot tell the two apart.
    /// </summary>
    public object GetValue(string field)
    {
        var p = GetType().GetProperty(field);
        return p?.GetValue(this);
    }

    /// <summary>
    /// An unknown field name is ignored without error. For example, an int 44100 passed for
    /// sample_rate becomes a long 44100. A string such as "abc" for a long field makes
    /// Convert.ChangeType throw.
    /// </summary>
    public void SetValue(string field, object value)
    {
        PropertyInfo property = GetType().GetProperty(field);
        if (property == null)
        {
            return;
        }

        // Unwraps long? to long and double? to double, because Convert.ChangeType cannot convert
        // to a Nullable type directly.
        Type propertyType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
        object convertedValue = value == null ? null : Convert.ChangeType(value, propertyType);

        if (property != null)
        {
            property.SetValue(this, convertedValue, null);
        }
    }

    /// <summary>
    /// Returns true only when the named field contains every term, ignoring case. For example,
    /// terms {"rain","roof"} match "Rain on Roof", but {"rain","car"} do not.
    /// </summary>
    public bool IsContains(string field, string[] values)
    {
        // A null field returns false, and an empty values array returns true. The cast throws for
        // a non-string field such as rating.
        var v = (string)GetValue(field);
        if (v == null)
        {
            return false;
        }
        bool ret = true;
        foreach (var s in values)
        {
            if (!(v.ToLower().Contains(s.ToLower())))
            {
              ret = false;
              break;
            }
            
        }

        return ret;
    }
}
