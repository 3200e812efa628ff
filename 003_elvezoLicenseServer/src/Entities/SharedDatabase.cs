/*
 * Plain data record describing a shared database by UUID, name, host address and port;
 * construction stamps the creation time in UTC and marks the record active.
 */
using System;

namespace elvezo.LLS.Entities
{
    public class SharedDatabase
    {
        public long Id { get; set; }
        public string DatabaseUUID { get; set; }
        public string DatabaseName { get; set; }
        public string HostIP { get; set; }
        public int Port { get; set; }
        public long CreatedByUserId { get; set; }
        public DateTime CreatedDate { get; set; }
        public bool IsActive { get; set; }

        public SharedDatabase()
        {
            CreatedDate = DateTime.UtcNow;
            IsActive = true;
        }
    }
}
