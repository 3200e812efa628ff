/*
 * Row of "cloudpack_sound", mapped for both EF Core and sqlite-net, tying a pack by idCloudPack to
 * a sound and carrying per-sound extras: a field type and value, source file and collection, audio
 * format and a central path.
 */
using elvezo.Database.Domain.Base;
using SQLite;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace elvezo.Database.Domain.Entities
{
    [System.ComponentModel.DataAnnotations.Schema.Table("cloudpack_sound")]
    [SQLite.Table("cloudpack_sound")]
    public class CloudPackSound : EntityBase
    {
        /// <summary>
        /// idCloudPack is the only non-nullable number here; the other numeric columns start as
        /// null.
        /// </summary>
        public long idCloudPack { get; set; }
        public long? idSound { get; set; } = null;
        public int? isEdited { get; set; } = null;
        public long? field_type { get; set; } = null;
        public string field_value { get; set; }
        public string sent_date { get; set; }
        public string src_file_name { get; set; }
        public string src_collection { get; set; }
        public long? sample_rate { get; set; } = null;
        public long? bit_depth { get; set; } = null;
        public string central_path { get; set; }
    }
}
