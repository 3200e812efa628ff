/*
 * Access to the sound table: full loads, single lookups by field/key arrays, by a string index or
 * by id, searches by field/value pairs or raw SQL with string arguments, id-based fetches and the
 * sounds of one import.
 */
using elvezo.Database.Domain.Entities;
using System.Linq.Expressions;

namespace elvezo.Database.Domain.Interfaces.Services
{
    public interface ISoundService
    {
        Task<IList<Sound>> GetAll();
        Task<Sound> GetOne(string[] searchFields, string[] searchKeys);
        Task<Sound> GetOne(string index);
        Task<Sound> GetOne(long? workId);
        Task Update(Sound work);
        Task Add(Sound work);
        /// <summary>
        /// Delete takes a non-nullable long, unlike the nullable ids of the other services.
        /// </summary>
        Task Delete(long workId);
        Task<(IList<Sound>, string)> Get(KeyValuePair<string, string>[] searchFieldValuePairs, long maxRecords = 0);
        Task<IList<Sound>> GetSoundFromIds(long[] ids);
        Task<IList<Sound>> GetSoundFromIds(long ids, int maxRecords = 0);
        Task<IList<Sound>> Get(string sql, params string[] names);
        Task<int> ExecuteSqlRaw(string command, params string[] names);

        void Reload();
        Task<IList<elvezo.Database.Domain.Entities.Sound>> GetAllSoundInImport(long importId);
    }
}
