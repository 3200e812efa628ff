using elvezo.Database.Domain.Entities;
using elvezo.Database.Domain.Interfaces;
using elvezo.Database.Domain.Interfaces.Services;
using elvezo.Helper;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.Linq.Dynamic.Core;


namespace elvezo.Database.Services
{
    /// <summary>
    /// Supporting CRUD options from GroupSound EF object
    /// </summary>
    public class GroupSoundService : IGroupSoundService
    {
        /// <summary>
        /// Every method here goes through this unit of work, so all the services sharing it also
        /// share one context and its transaction.
        /// </summary>
        private readonly IUnitOfWork _unitOfWork;
        public GroupSoundService(IUnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public async Task Add(GroupSound import)
        {
            try
            {
                // Add rolls back on any failure and rethrows it, so a caller can tell from the
                // returned task whether the insert was stored.
                await _unitOfWork.BeginTransaction();
                await _unitOfWork.Repository<GroupSound>()
                    .InsertAsync(import);

                await _unitOfWork.CommitTransaction();
            }
            catch
            {
                await _unitOfWork.RollbackTransaction();
                throw;
            }
        }
        public async Task AddWithoutTransaction(GroupSound import)
        {
            try
            {
                // The false argument is passed so that it joins work already begun by
                // BeginTransaction; failures here propagate to the caller with no rollback.
                await _unitOfWork.Repository<GroupSound>()
                    .InsertAsync(import, false);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// A missing id raises KeyNotFoundException, which the catch below absorbs, so deleting an
        /// unknown or null id simply does nothing.
        /// </summary>
        public async Task Delete(long? id)
        {
            try
            {
                await _unitOfWork.BeginTransaction();
                var workRepos = _unitOfWork.Repository<GroupSound>();
                var cp = await workRepos.FindAsync(id);
                if (cp == null)
                    throw new KeyNotFoundException();

                await workRepos.DeleteAsync(cp);
                await _unitOfWork.CommitTransaction();
            }
            catch (Exception ex)
            {
                await _unitOfWork.RollbackTransaction();
                if (ex is not KeyNotFoundException)
                    throw;
            }
        }
        
        /// <summary>
        /// Meant to run between BeginTransaction and CommitTransaction; an unknown id is ignored
        /// silently.
        /// </summary>
        public async Task DeleteWithoutTransaction(long? id)
        {
            try
            {
                var workRepos = _unitOfWork.Repository<GroupSound>();
                var cp = await workRepos.FindAsync(id);
                if (cp == null)
                    throw new KeyNotFoundException();

                await workRepos.DeleteAsync(cp, false);
            }
            catch (KeyNotFoundException)
            {
            }
        }
        public async Task BeginTransaction()
        {
            await _unitOfWork.BeginTransaction();
        }

        /// <summary>
        /// A failed commit is rolled back and rethrown to the caller.
        /// </summary>
        public async Task CommitTransaction()
        {
            try
            {
                await _unitOfWork.CommitTransaction();
            }
            catch (Exception)
            {
                await _unitOfWork.RollbackTransaction();
                throw;
            }
        }
        public async Task<IList<GroupSound>> GetAll()
        {
            return await _unitOfWork.Repository<GroupSound>()
                .GetAllAsync();
        }

        /// <summary>
        /// Get all group sounds with a matching group id
        /// </summary>
        /// <returns>List of sounds</returns>
        public async Task<IList<GroupSound>> GetImportAll(long? groupId)
        {
            // Loads every group sound and filters in memory; cost grows with the whole table, not
            // the group. A null groupId matches only rows whose idGroup is null.
            var m = await _unitOfWork.Repository<GroupSound>()
                .GetAllAsync();
            return m.Where(x => x.idGroup == groupId).ToList();
        }

        /// <summary>
        /// Get one specific group sound with matching id
        /// </summary>
        public async Task<GroupSound> GetOne(long? importId)
        {
            return await _unitOfWork.Repository<GroupSound>()
                .FindAsync(importId);

        }

        /// <summary>
        /// Update group sound object
        /// </summary>
        /// <param name="cp">Supplied group sound</param>
        public async Task Update(GroupSound cp)
        {
            try
            {
                await _unitOfWork.BeginTransaction();
                var workRepos = _unitOfWork.Repository<GroupSound>();
                var import = await workRepos.FindAsync(cp.id);

                if (import == null)
                    throw new KeyNotFoundException();

                import.idGroup = cp.idGroup;
                import.idSound = cp.idSound;

                // No SaveChanges call appears here; the changed fields reach the database only if
                // CommitTransaction saves tracked changes.
                await _unitOfWork.CommitTransaction();
            }
            catch
            {
                await _unitOfWork.RollbackTransaction();
                // Update rethrows after rolling back, so callers must
                // handle KeyNotFoundException.
                throw;
            }
        }

        /// <summary>
        /// Runs a raw SQL query against group sounds
        /// </summary>
        public async Task<IList<GroupSound>> FromSqlRaw(string sql)
        {
            // The SQL string is passed through as given; callers build it and are responsible for
            // its contents.
            return await _unitOfWork.Repository<GroupSound>()
                .FromSqlRaw(sql);
        }

        public async Task ExecuteNoneQuery(string sql)
        {
            await _unitOfWork.Repository<GroupSound>()
                .ExecuteNoneQuery(sql);
        }

        /// <summary>
        /// Reload objects in the context to get most recent updates 
        /// (just a refresh V vital as other programs update db)
        /// </summary>
        public void Reload()
        {
            // This takes every tracked entry in the shared context, not just group sounds, and
            // reloads each from the database, discarding unsaved edits.
            var changedEntries = _unitOfWork.Repository<GroupSound>().DbContext.ChangeTracker.Entries().ToList();
            foreach (var entry in changedEntries)
            {
                // Reload issues one query per entry, so cost scales with how many entities the
                // context is tracking.
                entry.Reload();
            }
        }

    }
}
