/*
 * Describes one row of the v_sound table. It carries two sets of mapping attributes, Entity
 * Framework Core's and the SQLite library's, so either layer can read or write it. Every property
 * except RowId has the same name and type as one on Sound. That match is what lets the
 * Sound(FTSSound) constructor copy a row across by reflection: it pairs properties by name and
 * moves RowId into Sound.id.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using elvezo.Database.Domain.Base;
using SQLite;

namespace elvezo.Database.Domain.Entities;
[System.ComponentModel.DataAnnotations.Schema.Table("v_sound")]
[SQLite.Table("v_sound")]
public class FTSSound: EntityBase
{
    /// <summary>
    /// The key is SQLite's implicit rowid column rather than a declared id column. RowId is the one
    /// property name that Sound(FTSSound) handles specially; renaming it would stop the key from
    /// being carried over.
    /// </summary>
    [PrimaryKey,AutoIncrement,Key,DatabaseGenerated(DatabaseGeneratedOption.Identity), System.ComponentModel.DataAnnotations.Schema.Column("rowid")]
    public long? RowId { get; set; }
    [Required]public string path { get; set; }
    [Required]public string filename { get; set; }
    [Required]public string description { get; set; }
    /// <summary>
    /// [Required] on a nullable value type tells Entity Framework the column is non-nullable, while
    /// the CLR property can still be null before it is filled.
    /// </summary>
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
    /// <summary>
    /// folder is the only [Required] column outside the first block of technical fields; the
    /// descriptive metadata after it may be null.
    /// </summary>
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
    /// <summary>
    /// user1 to user8 are copied into Sound like any other column, because Sound declares the same
    /// eight names.
    /// </summary>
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
