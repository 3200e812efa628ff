/*
 * Row of the "imports" table recording one scanned folder: its name, path, added and scanned
 * dates, a group reference and two integer flags.
 */
using elvezo.Database.Domain.Base;
using SQLite;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace elvezo.Database.Domain.Entities
{
    [System.ComponentModel.DataAnnotations.Schema.Table("imports")]
    [SQLite.Table("imports")]
    public class Import : EntityBase
    {
        /// <summary>
        /// Sets every string to empty and both flags to zero, so a freshly built import has no
        /// nulls in its required columns; the key stays null for the database to assign.
        /// </summary>
        public Import()
        {
            idImport = null;
            DateAdded = "";
            DateScanned = "";
            ImportName = "";
            FolderPath = "";
            // idGroup is stored as text here, unlike the long? idGroup of Group and GroupSound.
            idGroup = "";
            isDimmed = 0;
            useDriveId = 0;
        }

        [PrimaryKey, AutoIncrement, Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long? idImport { get; set; } = null;
        public string DateAdded { get; set; }
        public string DateScanned { get; set; }
        [Required]
        public string ImportName { get; set; }
        [Required]
        public string FolderPath { get; set; }
        [Required]
        public string idGroup { get; set; }
        [Required]
        public int? isDimmed { get; set; }
        [Required]
        public int? useDriveId { get; set; }
    }
}
