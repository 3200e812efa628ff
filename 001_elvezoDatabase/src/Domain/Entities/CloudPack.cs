/*
 * Row of the "cloud_pack" table describing one pack: its database and import paths, server,
 * display, purchase and team details, with every text column marked required. Both the EF Core and
 * sqlite-net Table attributes name the same table, so either mapper reads and writes this class
 * against one schema.
 */
using elvezo.Database.Domain.Base;
using SQLite;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace elvezo.Database.Domain.Entities
{
    [System.ComponentModel.DataAnnotations.Schema.Table("cloud_pack")]
    [SQLite.Table("cloud_pack")]
    public class CloudPack : EntityBase
    {
        /// <summary>
        /// The key starts null so a new pack takes its value from the database's identity
        /// generation; the key attributes of both mappers are set.
        /// </summary>
        [PrimaryKey, AutoIncrement, Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long? idCloudPack { get; set; } = null;

        [Required]
        public string db_path { get; set; }

        [Required]
        public string import_path { get; set; }

        [Required]
        public string server_name { get; set; }

        [Required]
        public string server_id { get; set; }

        [Required]
        public string display_name { get; set; }

        [Required]
        public string sku { get; set; }

        [Required]
        public string log_id { get; set; }

        [Required]
        public string user_id { get; set; }

        [Required]
        public string company_name { get; set; }

        [Required]
        public string purchased_date { get; set; }

        [Required]
        public string desc { get; set; }

        [Required]
        public string team { get; set; }

        [Required]
        public string tags { get; set; }
    }
}
