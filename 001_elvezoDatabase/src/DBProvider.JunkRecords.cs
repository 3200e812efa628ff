/*
 * Runs the shared junk SQL raw on the EF Core context; the count query names its column Value,
 * which SqlQueryRaw<long> reads.
 */
using Microsoft.EntityFrameworkCore;

namespace elvezo.Database;

public partial class DBProvider
{
    public Task<long> GetJunkIDs()
    {
        return Task.Run(() => _dbFactory.DbContext.Database.SqlQueryRaw<long>(JunkRecordsQuery.Count).ToList()[0]);
    }

    public async Task<long> RemoveJunkRecords()
    {
        return await _dbFactory.DbContext.Database.ExecuteSqlRawAsync(JunkRecordsQuery.Delete);
    }
}
