/*
 * Entity for the groups table: a database-generated key plus a required name, color and isDimmed
 * value. GroupSound rows attach sounds to a group through its idGroup.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using elvezo.Database.Domain.Base;
using SQLite;

namespace elvezo.Database.Domain.Entities;
[System.ComponentModel.DataAnnotations.Schema.Table("groups")]
[SQLite.Table("groups")]
public class Group: EntityBase
{
    [PrimaryKey,AutoIncrement,Key,DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public long? idGroup { get; set; }
    [Required] public string GroupName { get; set; }
    [Required] public int? Color { get; set; }
    [Required] public int? isDimmed { get; set; }
}
