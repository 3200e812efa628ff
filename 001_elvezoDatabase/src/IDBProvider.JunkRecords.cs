namespace elvezo.Database
{
    public partial interface IDBProvider
    {
        /// <summary>
        /// Number of junk records: sounds linked to no import, group or cloud pack.
        /// </summary>
        Task<long> GetJunkIDs();

        /// <summary>
        /// Deletes the junk records (see GetJunkIDs) and answers how many were deleted.
        /// </summary>
        Task<long> RemoveJunkRecords();
    }

    /// <summary>The SQL both providers use for junk records.</summary>
    internal static class JunkRecordsQuery
    {
        public const string Where = "id NOT IN (SELECT idSound FROM imports_sound) AND id NOT IN (SELECT idSound FROM groups_sound) AND id NOT IN (SELECT idSound FROM cloudpacks_sound)";
        public const string Count = "SELECT COUNT(*) AS [Value] FROM sound WHERE " + Where;
        public const string Delete = "DELETE FROM sound WHERE " + Where;
    }
}
