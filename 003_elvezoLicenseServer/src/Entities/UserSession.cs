/*
 * Data record of one login session tied to a user id and client details; each new instance gets a
 * fresh GUID string as its token, sets login and last-activity times to the current UTC time, and
 * starts active.
 */
using System;

namespace elvezo.LLS.Entities
{
    public class UserSession
    {
        public long Id { get; set; }
        public long UserId { get; set; }
        public string SessionToken { get; set; }
        public string MACAddress { get; set; }
        public string ClientId { get; set; }
        public string IPAddress { get; set; }
        public DateTime LoginTime { get; set; }
        public DateTime LastActivityTime { get; set; }
        public bool IsActive { get; set; }

        public UserSession()
        {
            SessionToken = Guid.NewGuid().ToString();
            LoginTime = DateTime.UtcNow;
            LastActivityTime = DateTime.UtcNow;
            IsActive = true;
        }
    }
}
