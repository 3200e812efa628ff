/*
 * Join row in "imports_sound" tying a sound id to an import id, each row with its own
 * auto-increment key.
 */
using SQLite;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Base = elvezo.Database.Domain.Base;

namespace elvezo.Database.Domain.Entities
{
    [System.ComponentModel.DataAnnotations.Schema.Table("imports_sound")]
    [SQLite.Table("imports_sound")]
    public class ImportSound : Base.EntityBase
    {
        [PrimaryKey, AutoIncrement, Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long? id { get; set; } = null;
        public long? idImport { get; set; } = null;
        public long? idSound { get; set; } = null;
    }
}
