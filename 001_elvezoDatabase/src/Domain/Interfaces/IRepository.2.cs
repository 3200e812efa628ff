/*
 * Generic data-access contract for one entity type. It exposes the EF Core DbSet and DbContext
 * alongside async reads, inserts, updates, deletes and raw-SQL queries. Insert and delete methods
 * take a saveChanges flag that defaults to true. The two search families, FTS and Sound, each come
 * as pair-driven, SQL-string and IQueryable forms.
 */
using Microsoft.EntityFrameworkCore;

namespace elvezo.Database.Domain.Interfaces;

public interface IRepository<T> where T: class
{
    DbSet<T> Entities { get; }
    DbContext DbContext { get; }
    
    Task<IList<T>> GetAllAsync(long maxRecords= 0);
    T Find(params object[] keyValues);
    Task<T?> FindAsync(params object[] keyValues);
    Task Update(T entity);
    Task InsertAsync(T entity, bool saveChanges = true);
    Task InsertRangeAsync(IEnumerable<T> entities, bool saveChanges = true);
    Task DeleteAsync(long? id, bool saveChanges = true);
    Task DeleteAsync(T entity, bool saveChanges = true);
    Task DeleteRangeAsync(IEnumerable<T> entities, bool saveChanges = true);
    /// <summary>
    /// The pair-driven searches take plain field/value pairs plus SearchModel pairs, and return the
    /// list together with a string.
    /// </summary>
    Task<ValueTuple<IList<T>,string>> FromSqlRawForFTSAsync(
        KeyValuePair<string, string>[] searchFieldValuePairs,
        KeyValuePair<string, Model.SearchModel>[] extraFieldValuePairs,
        long maxRecords = 0);

    Task<IList<T>> FromSqlRawForFTSAsync(
    string sql);
    /// <summary>
    /// The Ex forms return IQueryable instead of a list, so LINQ added by the caller becomes part
    /// of the query, which normally runs only when enumerated.
    /// </summary>
    IQueryable<T> FromSqlRawForFTSAsyncEx(
        string sql);    
    Task<ValueTuple<IList<T>,string>> FromSqlRawForSoundAsync(
        KeyValuePair<string, string>[] searchFieldValuePairs,
        KeyValuePair<string, Model.SearchModel>[] extraFieldValuePairs,
        long maxRecords= 0);

    Task<IList<T>> FromSqlRawForSoundAsync(
        string sql);
    IQueryable<T> FromSqlRawForSoundAsyncEx(
        string sql);
    Task<IList<T>> FromSqlRawForMissingSoundAsync(
        long[] ids);
    Task<IList<T>> FromSqlRaw(
        string sql);
    Task<T?> FromSqlRawWithResult(
        string sql);
    /// <summary>
    /// ExecuteSqlRaw takes its extra arguments as strings and returns an int.
    /// </summary>
    Task<int> ExecuteSqlRaw(string command, params string[] names);
    Task ExecuteNoneQuery(string  sql);
}
