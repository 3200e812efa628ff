/*
 * Holds identifying metadata for a database, and each new instance gets a fresh identifier and
 * creation time.
 */
using System;

namespace elvezo.Database.Domain.Entities
{
    public class DatabaseInfo
    {
        public string UUID { get; set; }
        public string DatabaseName { get; set; }
        public string CreatedDate { get; set; }
        public string Version { get; set; }

        public DatabaseInfo()
        {
            UUID = Guid.NewGuid().ToString();
            // The "o" format gives round-trip ISO 8601 text that parses back to the exact UTC
            // instant.
            CreatedDate = DateTime.UtcNow.ToString("o");
            Version = "1.0";
        }
    }
}
