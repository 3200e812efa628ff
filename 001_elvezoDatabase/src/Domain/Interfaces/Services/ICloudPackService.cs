/*
 * Asynchronous load, add, update and delete of CloudPack rows by nullable id, a delete that skips
 * transaction handling, and Reload.
 */
using elvezo.Database.Domain.Entities;

namespace elvezo.Database.Domain.Interfaces.Services
{
    public interface ICloudPackService
    {
        Task<IList<CloudPack>> GetAll();
        Task<CloudPack?> GetOne(long? workId);
        Task Update(CloudPack work);
        Task Add(CloudPack work);
        Task Delete(long? workId);
        Task DeleteWithoutTransaction(long? workId);

        void Reload();
    }
}
