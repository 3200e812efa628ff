/*
 * Declares asynchronous CloudPackSound operations keyed by nullable long ids.
 * DeleteWithoutTransaction is declared beside Delete, and explicit BeginTransaction and
 * CommitTransaction calls let a caller bracket other calls.
 */
using elvezo.Database.Infrastructure;
using System.Threading.Tasks;
using elvezo.Database.Domain.Entities;
using System.Collections.Generic;

namespace elvezo.Database.Domain.Interfaces.Services
{
    public interface ICloudPackSoundService 
    {
        Task<IList<CloudPackSound>> GetAll();
        Task<CloudPackSound> GetOne(long? workId);
        Task Update(CloudPackSound work);
        Task Add(CloudPackSound work);
        Task Delete(long? workId);
        Task DeleteWithoutTransaction(long? workId);
        Task BeginTransaction();
        Task CommitTransaction();
        void Reload();
    }
}
