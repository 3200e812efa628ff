/*
 * Maps the cloudpacks_sound table, where each row links one cloud pack id to one sound id, with
 * its own database-generated key rather than one built from the pair.
 */
using elvezo.Database.Domain.Base;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace elvezo.Database.Domain.Entities
{
    [Table("cloudpacks_sound")]
    [SQLite.Table("cloudpacks_sound")]
    public class CloudPackSound: EntityBase
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        [Key]        
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long? id { get; set; }
        public long idCloudPack { get; set; }
        public long idSound {get; set;}
    }
}
