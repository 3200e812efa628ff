/*
 * Declares asynchronous access to ImportSound records, including listing all or per import,
 * fetching, adding, updating, deleting, raw SQL queries and raw SQL commands.
 */
using elvezo.Database.Domain.Entities;

namespace elvezo.Database.Domain.Interfaces.Services;

public interface IImportSoundService
{
    Task<IList<ImportSound>> GetAll();
    Task<IList<ImportSound>> GetImportAll(long? importId);
    Task<IList<ImportSound>> GetImportAll();
    Task<ImportSound> GetOne(long? workId);
    Task Update(ImportSound work);
    /// <summary>
    /// Update, Add and Delete each also have a WithoutTransaction variant, declared alongside
    /// separate BeginTransaction and CommitTransaction calls.
    /// </summary>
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
