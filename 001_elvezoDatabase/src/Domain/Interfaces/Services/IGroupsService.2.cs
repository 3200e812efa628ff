using elvezo.Database.Infrastructure;
using System.Threading.Tasks;
using elvezo.Database.Domain.Entities;
using System.Collections.Generic;

namespace elvezo.Database.Domain.Interfaces.Services
{
    /// <summary>
    /// Contract for reading and changing groups.
    /// </summary>
    public interface IGroupsService 
    {
        Task<IList<Group>> GetAll();
        Task<Group> GetOne(long? workId);
        Task Update(Group work);
        Task Add(Group work);
        Task Delete(long? workId);
        /// <summary>
        /// Reload refreshes data cached by the service.
        /// </summary>
        void Reload();
    }
}
