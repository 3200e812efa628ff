/*
 * Generic repository contract over one EF Core entity set. Besides the DbSet and DbContext it
 * exposes, it offers key lookups, inserts, updates and deletes, and a family of raw-SQL queries
 * against the full-text-search and sound tables. The search overloads take field/value pairs plus
 * SearchModel pairs and return the rows together with a string; the Ex variants return an
 * IQueryable, which runs only when enumerated.
 */
using elvezo.Database.Domain.Base;
using Microsoft.EntityFrameworkCore;
using System.Linq;

namespace elvezo.Database.Domain.Interfaces
{
    public interface IRepository<T> where T : class
    {
        DbSet<T> Entities { get; }
        DbContext DbContext { get; }
        Task<IList<T>> GetAllAsync(long maxRecords = 0);
        T Find(params object[]? keyValues);
        Task<T?> FindAsync(params object[]? keyValues);

        Task Update(T entity);
        Task InsertAsync(T entity, bool saveChanges = true);
        Task InsertRangeAsync(IEnumerable<T> entities, bool saveChanges = true);
        /// <summary>
        /// Deletion goes either by a nullable long key or by the entity itself; insert and delete
        /// calls save by default unless saveChanges is false.
        /// </summary>
        Task DeleteAsync(long? id, bool saveChanges = true);
        Task DeleteAsync(T entity, bool saveChanges = true);
        Task DeleteRangeAsync(IEnumerable<T> entities, bool saveChanges = true);
        Task<(IList<T>, string)> FromSqlRawForFTSAsync(KeyValuePair<string, string>[] searchFieldValuePairs, KeyValuePair<string, elvezo.Model.SearchModel>[] extraFieldValuePairs, long maxRecords = 0);
        Task<IList<T>> FromSqlRawForFTSAsync(string sql);
        IQueryable<T> FromSqlRawForFTSAsyncEx(string sql);
        Task<(IList<T>, string)> FromSqlRawForSoundAsync(KeyValuePair<string, string>[] searchFieldValuePairs, KeyValuePair<string, elvezo.Model.SearchModel>[] extraFieldValuePairs, long maxRecords = 0);
        Task<IList<T>> FromSqlRawForSoundAsync(string sql);
        IQueryable<T> FromSqlRawForSoundAsyncEx(string sql);
        Task<IList<T>> FromSqlRawForMissingSoundAsync(long[] ids);
        Task<IList<T>> FromSqlRaw(string sql);
        Task<T?> FromSqlRawWithResult(string sql);
        Task<int> ExecuteSqlRaw(string command, params string[] names);
        Task ExecuteNoneQuery(string sql);
    }
}
