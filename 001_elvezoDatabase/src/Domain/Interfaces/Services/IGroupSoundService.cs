/*
 * Operations on group-to-sound join rows: load all or those of one group id, single lookups, add
 * and delete with and without transaction handling, explicit begin and commit, raw SQL queries and
 * statements, and Reload.
 */
using elvezo.Database.Domain.Entities;

namespace elvezo.Database.Domain.Interfaces.Services
{
    public interface IGroupSoundService
    {
        Task<IList<GroupSound>> GetAll();
        Task<IList<GroupSound>> GetImportAll(long? groupId);
        Task<GroupSound?> GetOne(long? workId);
        Task Update(GroupSound work);
        Task Add(GroupSound work);
        Task AddWithoutTransaction(GroupSound work);
        Task Delete(long? workId);
        Task DeleteWithoutTransaction(long? workId);
        Task BeginTransaction();
        Task CommitTransaction();
        Task<IList<GroupSound>> FromSqlRaw(string sql);
        Task ExecuteNoneQuery(string sql);
        void Reload();
    }
}
