/*
 * Contract exposing a DbContext, a repository per entity type, an async save, and explicit begin,
 * commit and rollback of a transaction.
 */
using Microsoft.EntityFrameworkCore;

namespace elvezo.Database.Domain.Interfaces;

public interface IUnitOfWork
{
    DbContext DbContext { get; }
    
    IRepository<T> Repository<T>() where T : class;
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = new CancellationToken());
    
    Task BeginTransaction();
    Task CommitTransaction();
    Task RollbackTransaction();
}
