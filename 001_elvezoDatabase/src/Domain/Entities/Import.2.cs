/*
 * Entity for the imports table, one row per imported folder. The constructor sets each string to
 * an empty string and the two int flags to 0. It leaves idImport null so the database assigns the
 * key on insert.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using elvezo.Database.Domain.Base;

namespace elvezo.Database.Domain.Entities;

using SQLite;
[System.ComponentModel.DataAnnotations.Schema.Table("imports")]
[SQLite.Table("imports")]
public class Import : EntityBase
{
    public Import()
    {
        this.idImport = null;
        this.DateAdded = "";
        this.DateScanned = "";
        this.ImportName = "";
        this.FolderPath = "";
        this.idGroup = "";
        this.isDimmed = 0;
        this.useDriveId = 0;
    }
    [PrimaryKey,AutoIncrement,Key,DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public long? idImport { get; set; }
    public string  DateAdded { get; set; }
    public string  DateScanned { get; set; }
    [Required] public string  ImportName { get; set; }
    [Required] public string  FolderPath { get; set; }
    /// <summary>
    /// idGroup is a string here, while Group and GroupSound hold idGroup as long?, so comparing the
    /// two needs a conversion.
    /// </summary>
    [Required] public string idGroup { get; set; }
    [Required] public int? isDimmed { get; set; }
    [Required] public int? useDriveId { get; set; }
}
