/*
 * Declares asynchronous operations on Import records, where Add returns a long and only Delete has
 * a WithoutTransaction variant.
 */
using elvezo.Database.Domain.Entities;

namespace elvezo.Database.Domain.Interfaces.Services;

public interface IImportsService
{
    Task<IList<Import>> GetAll();
    Task<Import> GetOne(long? workId);
    Task Update(Import work);
    Task<long> Add(Import work);
    Task Delete(long? workId);
    Task DeleteWithoutTransaction(long? workId);
    void Reload();
}
