/*
 * Load, add, update and delete of CloudPackSound rows by nullable id, a delete without transaction
 * handling, explicit begin and commit calls, and Reload.
 */
using elvezo.Database.Domain.Entities;

namespace elvezo.Database.Domain.Interfaces.Services
{
    public interface ICloudPackSoundService
    {
        Task<IList<CloudPackSound>> GetAll();
        Task<CloudPackSound?> GetOne(long? workId);
        Task Update(CloudPackSound work);
        Task Add(CloudPackSound work);
        Task Delete(long? workId);
        Task DeleteWithoutTransaction(long? workId);
        Task BeginTransaction();
        Task CommitTransaction();

        void Reload();
    }
}
