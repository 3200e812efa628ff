/*
 * Link row in imports_sound that ties a sound (idSound) to the import it came in through
 * (idImport), each link under its own generated id.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using elvezo.Database.Domain.Base;

namespace elvezo.Database.Domain.Entities;

using SQLite;
[System.ComponentModel.DataAnnotations.Schema.Table("imports_sound")]
[SQLite.Table("imports_sound")]
public class ImportSound: EntityBase
{
    [PrimaryKey,AutoIncrement,Key,DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public long? id { get; set; }
    public long? idImport { get; set; }
    public long? idSound { get; set; }
}
