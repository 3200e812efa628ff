/*
 * Row of the "split" table linking a sound id to the id of its original, annotated for EF Core
 * only.
 */
using elvezo.Database.Domain.Base;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace elvezo.Database.Domain.Entities
{
    [Table("split")]
    public class Split : EntityBase
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long? id { get; set; }
        public long? idOriginal { get; set; }
        public long? idSound { get; set; }
    }
}
