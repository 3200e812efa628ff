/*
 * Data record of an account holding a password hash, email, integer permission level and import
 * flag; new instances start active, allowed to import, stamped in UTC, with no last login.
 */
using System;

namespace elvezo.LLS.Entities
{
    public class User
    {
        public long Id { get; set; }
        public string Username { get; set; }
        public string PasswordHash { get; set; }
        public string Email { get; set; }
        public int PermissionLevel { get; set; }
        public bool CanImport { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime? LastLoginDate { get; set; }
        public bool IsActive { get; set; }

        public User()
        {
            CanImport = true;
            IsActive = true;
            CreatedDate = DateTime.UtcNow;
        }
    }
}
