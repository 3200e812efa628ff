/*
 * Plain data holder linking a user id and a database UUID to an integer permission level.
 */
namespace elvezo.LLS.Entities
{
    public class DatabasePermission
    {
        public long Id { get; set; }
        public long UserId { get; set; }
        public string DatabaseUUID { get; set; }
        public int PermissionLevel { get; set; }
    }
}
