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
    /// Supporting CRUD options from ImportSound EF object
    /// </summary>
    public class ImportSoundService : IImportSoundService
    {
        private readonly IUnitOfWork _unitOfWork;
        public ImportSoundService(IUnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        /// <summary>
        /// Errors are caught, rolled back and rethrown, so callers can detect a failed
        /// insert.
        /// </summary>
        public async Task Add(ImportSound import)
        {
            try
            {
                await _unitOfWork.BeginTransaction();
                await _unitOfWork.Repository<ImportSound>()
                    .InsertAsync(import);

                await _unitOfWork.CommitTransaction();
            }
            catch (Exception e)
            {
                await _unitOfWork.RollbackTransaction();
                throw;
            }
        }
        public async Task AddWithoutTransaction(ImportSound import)
        {
            try
            {
                // Passing false leaves saving to an outer transaction begun through
                // BeginTransaction; exceptions are rethrown.
                await _unitOfWork.Repository<ImportSound>()
                    .InsertAsync(import, false);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        public async Task Delete(long? id)
        {
            try
            {
                await _unitOfWork.BeginTransaction();
                var workRepos = _unitOfWork.Repository<ImportSound>();
                // An unknown or null id throws here and the catch rethrows it
                // after rollback.
                var cp = await workRepos.FindAsync(id);
                if (cp == null)
                    throw new KeyNotFoundException();

                await workRepos.DeleteAsync(cp);
                await _unitOfWork.CommitTransaction();
            }
            catch (Exception e)
            {
                await _unitOfWork.RollbackTransaction();
                throw;
            }
        }
        
        /// <summary>
        /// For use inside a transaction begun with BeginTransaction; a missing row is ignored.
        /// </summary>
        public async Task DeleteWithoutTransaction(long? id)
        {
            try
            {
                var workRepos = _unitOfWork.Repository<ImportSound>();
                var cp = await workRepos.FindAsync(id);
                if (cp == null)
                    throw new KeyNotFoundException();

                await workRepos.DeleteAsync(cp, false);
            }
            catch (Exception e)
            {
            }
        }
        public async Task BeginTransaction()
        {
            await _unitOfWork.BeginTransaction();
        }

        /// <summary>
        /// A commit failure triggers rollback and is then rethrown.
        /// </summary>
        public async Task CommitTransaction()
        {
            try
            {
                await _unitOfWork.CommitTransaction();
            }
            catch (Exception ex)
            {
                await _unitOfWork.RollbackTransaction();
                throw;
            }
        }
        public async Task<IList<ImportSound>> GetAll()
        {
            return await _unitOfWork.Repository<ImportSound>()
                .GetAllAsync();
        }

        /// <summary>
        /// Get all import sounds with a matching import id
        /// </summary>
        /// <param name="importId">id of import</param>
        /// <returns>List of sounds</returns>
        public async Task<IList<ImportSound>> GetImportAll(long? importId)
        {
            // Reads the whole table and filters in memory; a null importId matches only rows with
            // a null idImport.
            var m = await _unitOfWork.Repository<ImportSound>()
                .GetAllAsync();
            return m.Where(x => x.idImport == importId).ToList();
        }

        /// <summary>
        /// Same result as GetAll; the overload exists beside the filtered version with no extra
        /// filtering.
        /// </summary>
        public async Task<IList<ImportSound>> GetImportAll()
        {
            return await _unitOfWork.Repository<ImportSound>()
                .GetAllAsync();
        }
        /// <summary>
        /// Get one specific import sound with matching id
        /// </summary>
        public async Task<ImportSound?> GetOne(long? importId)
        {
            return await _unitOfWork.Repository<ImportSound>()
                .FindAsync(importId);

        }

        /// <summary>
        /// Update Import sound object
        /// </summary>
        /// <param name="cp">Supplied Import sound</param>
        public async Task Update(ImportSound cp)
        {
            try
            {
                await _unitOfWork.BeginTransaction();
                var workRepos = _unitOfWork.Repository<ImportSound>();
                // Looked up by the row's own id, so cp.id must name an existing link.
                var import = await workRepos.FindAsync(cp.id);

                if (import == null)
                    throw new KeyNotFoundException();

                import.idImport = cp.idImport;
                 import.idSound = cp.idSound;

                // The new idImport and idSound are persisted only if CommitTransaction saves
                // tracked changes.
                await _unitOfWork.CommitTransaction();
            }
            catch (Exception ex)
            {
                await _unitOfWork.RollbackTransaction();
                // Rethrows after rollback, so a missing row surfaces as KeyNotFoundException.
                throw;
            }
        }
        public async Task UpdateWithoutTransaction(ImportSound cp)
        {
            try
            {
                var workRepos = _unitOfWork.Repository<ImportSound>();
                // Changes only tracked values; nothing is saved until a later commit or save, and
                // a missing row is silently ignored.
                var import = await workRepos.FindAsync(cp.id);

                if (import == null)
                    throw new KeyNotFoundException();

                import.idImport = cp.idImport;
                import.idSound = cp.idSound;
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Runs a raw SQL query against import sounds
        /// </summary>
        public async Task<IList<ImportSound>> FromSqlRaw(string sql)
        {
            // The raw SQL is passed unchanged to the repository.
            return await _unitOfWork.Repository<ImportSound>()
                .FromSqlRaw(sql);
        }

        public async Task ExecuteNoneQuery(string sql)
        {
             await _unitOfWork.Repository<ImportSound>()
                .ExecuteNoneQuery(sql);
        }

        /// <summary>
        /// Reload objects in the context to get most recent updates 
        /// (just a refresh V vital as other programs update db)
        /// </summary>
        public void Reload()
        {
            // Reloads all tracked entries in the shared context, not only import sounds, losing
            // unsaved edits on them.
            var changedEntries = _unitOfWork.Repository<ImportSound>().DbContext.ChangeTracker.Entries().ToList();
            foreach (var entry in changedEntries)
            {
                entry.Reload();
            }
        }

    }
}
