/*
 * Declares GroupSound operations: whole-list and single reads, a per-group read keyed by a
 * nullable id, and adds and deletes in ordinary and WithoutTransaction forms. It also declares
 * explicit transaction start and commit calls and two raw SQL entry points.
 */
using elvezo.Database.Infrastructure;
using System.Threading.Tasks;
using elvezo.Database.Domain.Entities;
using System.Collections.Generic;

namespace elvezo.Database.Domain.Interfaces.Services
{
    public interface IGroupSoundService 
    {
        Task<IList<GroupSound>> GetAll();
        Task<IList<GroupSound>> GetImportAll(long? groupId);
        Task<GroupSound> GetOne(long? workId);
        Task Update(GroupSound work);
        Task Add(GroupSound work);
        Task AddWithoutTransaction(GroupSound work);
        Task Delete(long? workId);
        Task DeleteWithoutTransaction(long? workId);
        Task BeginTransaction();
        Task CommitTransaction();
        Task<IList<GroupSound>> FromSqlRaw(string sql);
        /// <summary>
        /// Returns a bare Task, so the caller gets no rows or counts back from this SQL.
        /// </summary>
        Task ExecuteNoneQuery(string sql);
        void Reload();
    }
}
