/*
 * Named, coloured group in the "groups" table for both mappers; sounds join it through
 * groups_sound rows.
 */
using elvezo.Database.Domain.Base;
using SQLite;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace elvezo.Database.Domain.Entities
{
    [System.ComponentModel.DataAnnotations.Schema.Table("groups")]
    [SQLite.Table("groups")]
    public class Group : EntityBase
    {
        [PrimaryKey, AutoIncrement, Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long? idGroup { get; set; } = null;

        [Required]
        public string GroupName { get; set; }

        /// <summary>
        /// Color and isDimmed are nullable ints marked Required, so DataAnnotations validation
        /// rejects null even though the type allows it.
        /// </summary>
        [Required]
        public int? Color { get; set; }

        [Required]
        public int? isDimmed { get; set; }
    }
}
