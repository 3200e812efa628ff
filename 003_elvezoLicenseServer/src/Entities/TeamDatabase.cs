/*
 * Join record linking a team id to a shared database id; construction stamps the time it was added
 * in UTC.
 */
using System;

namespace elvezo.LLS.Entities
{
    public class TeamDatabase
    {
        public long Id { get; set; }
        public long TeamId { get; set; }
        public long SharedDatabaseId { get; set; }
        public DateTime AddedDate { get; set; }
        public long? AddedByUserId { get; set; }

        public TeamDatabase()
        {
            AddedDate = DateTime.UtcNow;
        }
    }
}
