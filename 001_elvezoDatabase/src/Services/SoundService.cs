/*
 * Wraps IUnitOfWork's Sound repository to count, insert, delete, update and query sounds, and to
 * reload tracked entities. Insert and delete come in two forms. One opens, commits and on failure
 * rolls back its own transaction. The WithoutTransaction form passes false instead of true to the
 * repository call and leaves the transaction to the caller, who can drive it with BeginTransaction
 * and CommitTransaction here.
 */
using elvezo.Database.Domain.Entities;
using elvezo.Database.Domain.Interfaces;
using elvezo.Database.Domain.Interfaces.Services;
using elvezo.Database.Infrastructure;
using elvezo.Model;

namespace elvezo.Database.Services
{
    public class SoundService : ISoundService
    {
        private readonly IUnitOfWork _unitOfWork;

        public SoundService(IUnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public async Task<long> Count()
        {
            // The COUNT result passes through the string repository, then ToString and long.Parse;
            // a result that is not a number throws FormatException.
            return long.Parse((await _unitOfWork.Repository<string>().FromSqlRawWithResult("SELECT COUNT(rowid) FROM sound")).ToString());
        }

        public async Task Add(Sound sound)
        {
            try
            {
                await _unitOfWork.BeginTransaction();
                await _unitOfWork.Repository<Sound>().InsertAsync(sound, true);
                await _unitOfWork.CommitTransaction();
            }
            catch (Exception)
            {
                // Any failure is rolled back and rethrown, so the caller can tell a failed
                // insert from a successful one.
                await _unitOfWork.RollbackTransaction();
                throw;
            }
        }

        public async Task AddWithoutTransaction(Sound sound)
        {
            try
            {
                await _unitOfWork.Repository<Sound>().InsertAsync(sound, false);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// A missing id raises KeyNotFoundException inside the try, which is rolled back and
        /// swallowed, so deleting an unknown id completes normally; every other failure is rolled
        /// back and rethrown.
        /// </summary>
        public async Task Delete(long? id)
        {
            try
            {
                await _unitOfWork.BeginTransaction();
                var workRepos = _unitOfWork.Repository<Sound>();
                var work = await workRepos.FindAsync(id);
                if (work == null)
                {
                    throw new KeyNotFoundException();
                }
                else
                {
                    await workRepos.DeleteAsync(work, true);
                    await _unitOfWork.CommitTransaction();
                }
            }
            catch (Exception e)
            {
                await _unitOfWork.RollbackTransaction();
                if (e is not KeyNotFoundException) throw;
            }
        }

        /// <summary>
        /// Every exception is swallowed here, both a missing id and a repository failure, and
        /// nothing is rolled back, so callers cannot tell that the delete failed.
        /// </summary>
        public async Task DeleteWithoutTransaction(long? id)
        {
            try
            {
                var workRepos = _unitOfWork.Repository<Sound>();
                var work = await workRepos.FindAsync(id);
                if (work == null)
                {
                    throw new KeyNotFoundException();
                }
                else
                {
                    await workRepos.DeleteAsync(work, false);
                }
            }
            catch (Exception)
            {
            }
        }

        public async Task BeginTransaction()
        {
            await _unitOfWork.BeginTransaction();
        }

        /// <summary>
        /// Pairs with BeginTransaction for the WithoutTransaction methods.
        /// </summary>
        public async Task CommitTransaction()
        {
            try
            {
                await _unitOfWork.CommitTransaction();
            }
            catch (Exception)
            {
                // A failed commit is rolled back and rethrown.
                await _unitOfWork.RollbackTransaction();
                throw;
            }
        }

        public async Task<IList<Sound>> GetAll(long maxRecords = 0)
        {
            return await _unitOfWork.Repository<Sound>().GetAllAsync(maxRecords);
        }

        public async Task<Sound?> GetOne(long? soundId)
        {
            return await _unitOfWork.Repository<Sound>().FindAsync(soundId);
        }

        /// <summary>
        /// Unlike Delete, this rethrows after rollback on a missing id, so a missing id surfaces as
        /// KeyNotFoundException.
        /// </summary>
        public async Task Update(Sound sound)
        {
            try
            {
                await _unitOfWork.BeginTransaction();
                // The found entity is tracked, and CopyWithoutId writes the new values onto it.
                // This method makes no save call of its own, so the values reach the database only
                // if CommitTransaction saves tracked changes.
                var iSound = await _unitOfWork.Repository<Sound>().FindAsync(sound.id);
                if (iSound == null)
                {
                    throw new KeyNotFoundException();
                }
                else
                {
                    iSound.CopyWithoutId(sound);
                    await _unitOfWork.CommitTransaction();
                }
            }
            catch
            {
                await _unitOfWork.RollbackTransaction();
                throw;
            }
        }

        public Task UpdateWithoutTransaction(Sound sound)
        {
            return Task.CompletedTask;
        }

        public async Task<(IList<Sound>, string)> Get(KeyValuePair<string, string>[] searchFieldValuePairs, KeyValuePair<string, SearchModel>[] extraFieldValuePairs, long maxRecords = 0)
        {
            return await _unitOfWork.Repository<Sound>().FromSqlRawForSoundAsync(searchFieldValuePairs, extraFieldValuePairs, maxRecords);
        }

        public async Task<IList<Sound>> Get(string query)
        {
            return await _unitOfWork.Repository<Sound>().FromSqlRawForSoundAsync(query);
        }

        /// <summary>
        /// Returns an unexecuted query; it runs when enumerated, against whichever context the
        /// repository holds at that moment.
        /// </summary>
        public IQueryable<Sound> GetEx(string query)
        {
            return _unitOfWork.Repository<Sound>().FromSqlRawForSoundAsyncEx(query);
        }

        public async Task<IList<Sound>> Get(Int64[] ids)
        {
            return await _unitOfWork.Repository<Sound>().FromSqlRawForMissingSoundAsync(ids);
        }

        public async Task<IList<Sound>> FromSqlRaw(string sql)
        {
            return await _unitOfWork.Repository<Sound>().FromSqlRaw(sql);
        }

        public async Task<IList<string>> FromSqlRaw2(string sql)
        {
            return await _unitOfWork.Repository<String>().FromSqlRaw(sql);
        }

        public void Reload()
        {
            // Reloads every tracked entry of that context, including entities of other types, one
            // database read each. The entries are copied with ToList first so the tracker is not
            // enumerated while Reload changes it.
            foreach (var entry in _unitOfWork.Repository<Sound>().DbContext.ChangeTracker.Entries().ToList())
            { entry.Reload(); }
        }
    }
}
