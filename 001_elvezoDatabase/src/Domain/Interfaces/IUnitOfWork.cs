/*
 * Unit of work over a single DbContext: hands out a repository per entity type, saves changes, and
 * brackets work in begin, commit or rollback transaction calls.
 */
using Microsoft.EntityFrameworkCore;
using elvezo.Database.Domain.Base;
using System.Security.Cryptography;

namespace elvezo.Database.Domain.Interfaces
{
    public interface IUnitOfWork
    {
        public DbContext DbContext { get; }
        IRepository<T> Repository<T>() where T : class;

        Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);

        Task BeginTransaction();

        Task CommitTransaction();

        Task RollbackTransaction();
    }
}
