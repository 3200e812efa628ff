/*
 * Join record linking a user id to a team id, with the join time set in UTC at construction.
 */
using System;

namespace elvezo.LLS.Entities
{
    public class UserTeam
    {
        public long Id { get; set; }
        public long UserId { get; set; }
        public long TeamId { get; set; }
        public DateTime JoinedDate { get; set; }

        public UserTeam()
        {
            JoinedDate = DateTime.UtcNow;
        }
    }
}
