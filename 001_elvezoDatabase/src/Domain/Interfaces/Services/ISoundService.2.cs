/*
 * Declares asynchronous access to Sound records: adding, updating and deleting with or without
 * transactions, field-based and raw SQL searches, lookup by an id array, and counting.
 */
using elvezo.Database.Domain.Entities;
using elvezo.Model;

namespace elvezo.Database.Domain.Interfaces.Services;

public interface ISoundService
{
    Task<IList<Sound>> GetAll(long maxRecords = 0);
    Task<Sound> GetOne(long? workId);
    Task Update(Sound work);
    Task UpdateWithoutTransaction(Sound work);
    Task Add(Sound work);
    Task AddWithoutTransaction(Sound sound);
    Task Delete(long? workId);
    Task DeleteWithoutTransaction(long? workId);
    Task BeginTransaction();
    Task CommitTransaction();

    /// <summary>
    /// Returns the matched sounds together with the SQL string used for the search, as a named
    /// tuple.
    /// </summary>
    Task<(IList<Sound> Sounds, string SearchSql)> Get(KeyValuePair<string, string>[] searchFieldValuePairs,
        KeyValuePair<string, SearchModel>[] extraFieldValuePairs, long maxRecords = 0);

    Task<IList<Sound>> Get(string sql);
    /// <summary>
    /// Unlike the other lookups, GetEx returns an IQueryable rather than a materialized list.
    /// </summary>
    IQueryable<Sound> GetEx(string sql);
    Task<IList<Sound>> Get(long[] ids);
    Task<IList<Sound>> FromSqlRaw(string sql);
    Task<IList<string>> FromSqlRaw2(string sql);
    void Reload();
    Task<long> Count();
}
