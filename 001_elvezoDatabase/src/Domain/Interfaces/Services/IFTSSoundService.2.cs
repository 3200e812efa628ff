/*
 * Declares asynchronous queries and changes for Sound entities. There are three ways to search: by
 * field/value pairs plus SearchModel extras, by a SQL string returning a list, or by a SQL string
 * returning a queryable.
 */
using elvezo.Database.Infrastructure;
using System.Threading.Tasks;
using elvezo.Database.Domain.Entities;
using elvezo.Model;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;

namespace elvezo.Database.Domain.Interfaces.Services
{
    public interface IFTSSoundService 
    {
        Task<IList<Sound>> GetAll(long maxRecords = 0);
        Task<Sound> GetOne(long? workId);
        Task Update(Sound work);
        Task Add(Sound work);
        Task Delete(long? workId);
        /// <summary>
        /// Besides the matching sounds, the tuple carries a string named sqlWhere. maxRecords is 0
        /// when the caller omits it.
        /// </summary>
        Task<(IList<Sound>, string sqlWhere)> Get(
             KeyValuePair<string, string>[] searchFieldValuePairs,
             KeyValuePair<string, SearchModel>[] extraFieldValuePairs, long maxRecords = 0);

        Task<IList<Sound>> Get(string sql);
        IQueryable<Sound> GetEx(string sql);
        void Reload();
    }
}
