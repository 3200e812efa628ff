/*
 * Join row in "groups_sound" pairing one group id with one sound id under its own auto-increment
 * key, so a sound can sit in many groups.
 */
using elvezo.Database.Domain.Base;
using SQLite;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace elvezo.Database.Domain.Entities
{
    [System.ComponentModel.DataAnnotations.Schema.Table("groups_sound")]
    [SQLite.Table("groups_sound")]
    public class GroupSound : EntityBase
    {
        [PrimaryKey, AutoIncrement, Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long? id { get; set; } = null;
        public long? idGroup { get; set; } = null;
        public long? idSound { get; set; } = null;
    }
}
