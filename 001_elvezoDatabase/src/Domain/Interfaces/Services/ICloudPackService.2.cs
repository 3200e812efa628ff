/*
 * Declares the asynchronous contract for listing, reading, adding, updating and deleting CloudPack
 * entities by nullable long id. Only Reload is synchronous.
 */
using elvezo.Database.Infrastructure;
using System.Threading.Tasks;
using elvezo.Database.Domain.Entities;
using System.Collections.Generic;

namespace elvezo.Database.Domain.Interfaces.Services
{
    public interface ICloudPackService 
    {
        Task<IList<CloudPack>> GetAll();
        Task<CloudPack> GetOne(long? workId);
        Task Update(CloudPack work);
        Task Add(CloudPack work);
        Task Delete(long? workId);
        Task DeleteWithoutTransaction(long? workId);
        void Reload();
    }
}
