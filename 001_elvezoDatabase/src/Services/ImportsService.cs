using elvezo.Database.Domain.Entities;
using elvezo.Database.Domain.Interfaces;
using elvezo.Database.Domain.Interfaces.Services;
using Microsoft.EntityFrameworkCore.ChangeTracking;


namespace elvezo.Database.Services
{
    /// <summary>
    /// Supporting CRUD options from Import EF object
    /// </summary>
    public class ImportsService : IImportsService
    {
        private readonly IUnitOfWork _unitOfWork;

        public ImportsService(IUnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        /// <summary>
        /// Adds supplied import
        /// </summary>
        /// <param name="import">Supplied DB Import</param>
        public async Task<long> Add(Import import)
        {
            try
            {

                await _unitOfWork.BeginTransaction();
                await _unitOfWork.Repository<Import>()
                                 .InsertAsync(import);

                await _unitOfWork.CommitTransaction();
            }
            catch
            {
                await _unitOfWork.RollbackTransaction();
                throw;
            }

            // Always returns 0, whether or not the insert succeeded, so the value carries neither
            // the new id nor a status.
            return 0;
        }

        /// <summary>
        /// Deltes supplied import
        /// </summary>
        /// <param name="id"></param>
        public async Task Delete(long? id)
        {
            try
            {
                await _unitOfWork.BeginTransaction();
                var workRepos = _unitOfWork.Repository<Import>();
                var p = await workRepos.FindAsync(id);
                if (p == null)
                    throw new KeyNotFoundException();

                await workRepos.DeleteAsync(p);
                await _unitOfWork.CommitTransaction();
            }
            catch
            {
                await _unitOfWork.RollbackTransaction();
                throw;
            }
        }
        
        public async Task DeleteWithoutTransaction(long? id)
        {
            try
            {
                var workRepos = _unitOfWork.Repository<Import>();
                var p = await workRepos.FindAsync(id);
                if (p == null)
                    throw new KeyNotFoundException();

                // No false argument is passed here, unlike the other WithoutTransaction deletes,
                // so this delete uses the repository's default save behaviour.
                await workRepos.DeleteAsync(p);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Get all importes
        /// </summary>
        /// <returns>A list of imports</returns>
        public async Task<IList<Import>> GetAll()
        {
            return await _unitOfWork.Repository<Import>()
                .GetAllAsync();
        }

        /// <summary>
        /// GEt One import by id
        /// </summary>
        /// <param name="importId">id of supplied sound</param>
        public async Task<Import?> GetOne(long? importId)
        {
            return await _unitOfWork.Repository<Import>()
                .FindAsync(importId);

        }

        /// <summary>
        /// Update the supplied import
        /// </summary>
        /// <param name="import">supplied db sound object</param>
        public async Task Update(Import import)
        {
            try
            {
                // Update opens no transaction itself, yet the catch still calls
                // RollbackTransaction.
                var importSong = await _unitOfWork.Repository<Import>()
                             .FindAsync(import.idImport);
                if (importSong == null)
                    throw new KeyNotFoundException();

                importSong.DateAdded = import.DateAdded;
                importSong.ImportName = import.ImportName;
                importSong.useDriveId = import.useDriveId;
                importSong.isDimmed = import.isDimmed;
                importSong.ImportName = import.ImportName;
                importSong.FolderPath = import.FolderPath;
                // Saves directly through the unit of work instead of committing, so it also writes
                // any other pending changes in the shared context.
                await _unitOfWork.SaveChangesAsync();
            }
            catch
            {
                await _unitOfWork.RollbackTransaction();
                throw;
            }
        }

        //get the most recently updated values which might have been updated
        //in db outside of this controller/datacontext

        /// <summary>
        /// Reload objects in the context to get most recent updates 
        /// (just a refresh V vital as other programs update db)
        /// </summary>
        public void Reload()
        {
            // Reloads every tracked entry in the context, whatever its type, discarding pending
            // changes.
            var changedEntries = _unitOfWork.Repository<Import>().DbContext.ChangeTracker.Entries().ToList();
            foreach (var entry in changedEntries)
            {
                entry.Reload();
            }
        }
    }
}
