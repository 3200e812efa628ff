/*
 * Declares ImportSound operations, with ordinary and WithoutTransaction forms for update, add and
 * delete. It also declares explicit transaction start and commit calls and raw SQL access.
 */
using elvezo.Database.Infrastructure;
using System.Threading.Tasks;
using elvezo.Database.Domain.Entities;
using System.Collections.Generic;

namespace elvezo.Database.Domain.Interfaces.Services
{
    public interface IImportSoundService 
    {
        Task<IList<ImportSound>> GetAll();
        /// <summary>
        /// GetImportAll is overloaded: this form takes a nullable import id, while the
        /// parameterless form below takes no filter argument.
        /// </summary>
        Task<IList<ImportSound>> GetImportAll(long? importId);
        Task<IList<ImportSound>> GetImportAll();
        Task<ImportSound> GetOne(long? workId);
        Task Update(ImportSound work);
        Task UpdateWithoutTransaction(ImportSound work);
        Task Add(ImportSound work);
        Task AddWithoutTransaction(ImportSound import);
        Task Delete(long? workId);
        Task DeleteWithoutTransaction(long? workId);
        Task BeginTransaction();
        Task CommitTransaction();
        Task<IList<ImportSound>> FromSqlRaw(string sql);
        Task ExecuteNoneQuery(string sql);
        void Reload();
    }
}
