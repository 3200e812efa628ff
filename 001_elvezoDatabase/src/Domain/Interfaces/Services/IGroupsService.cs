/*
 * Declares asynchronous operations to list, fetch, add, update and delete Group records by
 * nullable id.
 */
using elvezo.Database.Domain.Entities;

namespace elvezo.Database.Domain.Interfaces.Services;

public interface IGroupsService
{
    Task<IList<Group>> GetAll();
    Task<Group> GetOne(long? workId);
    Task Update(Group work);
    Task Add(Group work);
    Task Delete(long? workId);
    void Reload();
}
