/*
 * Sound access through the full-text-search table, returning Sound objects: all rows with an
 * optional cap, one by id, by search pairs with a string result, by raw SQL, or as a deferred
 * IQueryable.
 */
using elvezo.Database.Domain.Entities;
using System.Linq.Expressions;

namespace elvezo.Database.Domain.Interfaces.Services
{
    public interface IFTSSoundService
    {
        Task<IList<Sound>> GetAll(long maxRecords = 0);
        Task<Sound> GetOne(long? workId);
        Task Update(Sound work);
        Task Add(Sound work);
        Task Delete(long? workId);
        Task<(IList<Sound>, string)> Get(KeyValuePair<string, string>[] searchFieldValuePairs, KeyValuePair<string, elvezo.Model.SearchModel>[] extraFieldValuePairs, long maxRecords = 0);
        Task<IList<Sound>> Get(string sql);

        IQueryable<Sound> GetEx(string sql);
        void Reload();
    }
}
