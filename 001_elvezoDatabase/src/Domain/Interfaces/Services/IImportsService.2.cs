/*
 * Declares asynchronous list, read, update, add and delete operations for Import entities keyed by
 * nullable long ids, plus a synchronous Reload.
 */
using elvezo.Database.Infrastructure;
using System.Threading.Tasks;
using elvezo.Database.Domain.Entities;
using System.Collections.Generic;

namespace elvezo.Database.Domain.Interfaces.Services
{
    public interface IImportsService 
    {
        Task<IList<Import>> GetAll();
        Task<Import> GetOne(long? workId);
        Task Update(Import work);
        /// <summary>
        /// Unlike every other Add in these interfaces, this one yields a long to the caller.
        /// </summary>
        Task<long> Add(Import work);
        Task Delete(long? workId);
        Task DeleteWithoutTransaction(long? workId);
        void Reload();
    }
}
