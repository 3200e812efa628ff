using elvezo.Database.Domain.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace elvezo.Database.Infrastructure
{
    /// <summary>
    /// Hands the services repositories over one DbContext from the DbFactory, so their changes save
    /// and commit together. A BeginTransaction inside an open one (a service's own transaction within
    /// a caller's batch) joins it: its CommitTransaction only saves, the outermost one commits.
    /// Disposing it disposes the factory's contexts, which releases the file.
    /// </summary>
    public class UnitOfWork : IUnitOfWork, IDisposable
    {
        private readonly DbFactory _dbFactory;
        private IDbContextTransaction _transaction;
        private int _depth;

        public UnitOfWork(DbFactory dbFactory)
        {
            _dbFactory = dbFactory;
            DbContext = dbFactory.DbContext;
        }

        public DbContext DbContext { get; }

        public IRepository<T> Repository<T>() where T : class
        {
            return new Repository<T>(DbContext);
        }

        public Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
        {
            return DbContext.SaveChangesAsync(cancellationToken);
        }

        public async Task BeginTransaction()
        {
            if (_transaction != null)
            {
                _depth++;
                return;
            }
            _transaction = await DbContext.Database.BeginTransactionAsync();
        }

        public async Task CommitTransaction()
        {
            await DbContext.SaveChangesAsync();
            if (_depth > 0)
            {
                _depth--;
                return;
            }
            if (_transaction != null)
            {
                await _transaction.CommitAsync();
                await _transaction.DisposeAsync();
                _transaction = null;
            }
        }

        /// <summary>
        /// SQLite has no nested transactions, so a rollback at any level undoes the whole one; the
        /// unsaved changes are dropped too, so a failed change is not saved again later.
        /// </summary>
        public async Task RollbackTransaction()
        {
            _depth = 0;
            DbContext.ChangeTracker.Clear();
            if (_transaction != null)
            {
                await _transaction.RollbackAsync();
                await _transaction.DisposeAsync();
                _transaction = null;
            }
        }

        public void Dispose()
        {
            _transaction?.Dispose();
            _transaction = null;
            _depth = 0;
            _dbFactory.Dispose();
        }
    }
}
