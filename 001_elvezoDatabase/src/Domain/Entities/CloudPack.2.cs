/*
 * Maps a row of the cloudpacks table. It declares the table and identity key twice, so the SQLite
 * attribute mapper and the data-annotation mappers read the same schema.
 */
using elvezo.Database.Domain.Base;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace elvezo.Database.Domain.Entities
{
    [Table("cloudpacks")]
    [SQLite.Table("cloudpacks")]
    public class CloudPack : EntityBase
    {   
        /// <summary>
        /// The key is nullable so an unsaved row can carry no id, and the database assigns one on
        /// insert.
        /// </summary>
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long? idCloudPack { get; set; }
        public string CPName { get; set; }
        public string SKU { get; set; }
        public string Desc { get; set; }
        public string CompanyName { get; set; }
        public string DownloadPath { get; set; }
        public string DateAdded { get; set; }
        public string PurchasedDate { get; set; }
        public string Team { get; set; }
        public long UserId { get; set; }
        public long idGroup { get; set; }
        public long isDimmed { get; set; }
    }
}
