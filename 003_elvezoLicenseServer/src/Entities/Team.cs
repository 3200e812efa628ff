/*
 * Data record of a named team; a new instance starts with permission level 1, import allowed and a
 * UTC creation time, while the creator id stays null.
 */
using System;

namespace elvezo.LLS.Entities
{
    public class Team
    {
        public long Id { get; set; }
        public string TeamName { get; set; }
        public int DefaultPermissionLevel { get; set; }
        public bool DefaultCanImport { get; set; }
        public DateTime CreatedDate { get; set; }
        public long? CreatedByUserId { get; set; }

        public Team()
        {
            DefaultPermissionLevel = 1;
            DefaultCanImport = true;
            CreatedDate = DateTime.UtcNow;
        }
    }
}
