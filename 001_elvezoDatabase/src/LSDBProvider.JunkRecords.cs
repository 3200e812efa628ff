/*
 * Runs the shared junk SQL through _Conn's blocking calls on the thread pool; the delete's
 * affected-row count is widened to long.
 */
namespace elvezo.Database
{
    public partial class LSDBProvider
    {
        public Task<long> GetJunkIDs()
        {
            return Task.Run(() => _Conn.ExecuteScalar<long>(JunkRecordsQuery.Count));
        }

        public Task<long> RemoveJunkRecords()
        {
            return Task.Run(() => (long)_Conn.Execute(JunkRecordsQuery.Delete));
        }
    }
}
