/*
 * Declares the fullest Sound contract: reads, changes in ordinary and WithoutTransaction forms,
 * explicit transaction control, several lookup styles and a count. Callers can search by
 * field/value pairs, SQL text, a set of ids or raw SQL.
 */
using elvezo.Database.Infrastructure;
using System.Threading.Tasks;
using elvezo.Database.Domain.Entities;
using elvezo.Model;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;

namespace elvezo.Database.Domain.Interfaces.Services
{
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

        Task<(IList<Sound>, string sqlWhere)> Get(
            KeyValuePair<string, string>[] searchFieldValuePairs,
            KeyValuePair<string, SearchModel>[] extraFieldValuePairs, long maxRecords = 0);
        Task<IList<Sound>> Get(string sql);
        /// <summary>
        /// Returns an IQueryable rather than a Task, so nothing is awaited here and the caller
        /// composes and runs the query.
        /// </summary>
        IQueryable<Sound> GetEx(string sql);
        Task<IList<Sound>> Get(long[] ids);
        Task<IList<Sound>> FromSqlRaw(string sql);
        /// <summary>
        /// Unlike FromSqlRaw, this yields a list of strings rather than Sound entities.
        /// </summary>
        Task<IList<string>> FromSqlRaw2(string sql);
        void Reload();
        Task<long> Count();
    }
}
