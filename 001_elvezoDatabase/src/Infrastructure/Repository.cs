using System.Collections;
using System.Linq.Dynamic.Core;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using elvezo.Database.Domain.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.VisualBasic;
using elvezo.Database.Services;
using System.Collections.Generic;
using elvezo.Model;

namespace elvezo.Database.Infrastructure
{
    /// <summary>
    /// Entity framework repository
    /// </summary>
    public class Repository<T> : IRepository<T> where T : class
    {
        /// <summary>
        /// Gets the entity set
        /// </summary>
        public DbSet<T> Entities
        {
            get { return DbContext.Set<T>(); }
        }

        /// <summary>
        /// Gets the context for current repository
        /// </summary>
        public DbContext DbContext { get; private set; }

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="dbContext">Context to be used</param>
        public Repository(DbContext dbContext)
        {
            DbContext = dbContext;
        }

        /// <summary>
        /// Delete entity by id
        /// </summary>
        /// <param name="id">Entity Id</param>
        /// <param name="saveChanges"></param>
        /// <returns>Task</returns>
        public virtual async Task DeleteAsync(long? id, bool saveChanges = true)
        {
            var entity = await Entities.FindAsync(id);

            if (entity is not null)
                await DeleteAsync(entity, saveChanges);

            if (saveChanges)
                await DbContext.SaveChangesAsync();
        }

        /// <summary>
        /// Delete entity
        /// </summary>
        /// <param name="entity">Entity for deleting</param>
        /// <param name="saveChanges"></param>
        /// <returns>Task</returns>
        public virtual async Task DeleteAsync(T entity, bool saveChanges = true)
        {
            Entities.Remove(entity);

            if (saveChanges)
                await DbContext.SaveChangesAsync();
        }

        /// <summary>
        /// Delete entities
        /// </summary>
        /// <param name="entities">Entities for deleting</param>
        /// /// <param name="saveChanges"></param>
        /// <returns>Task</returns>
        public virtual async Task DeleteRangeAsync(IEnumerable<T> entities, bool saveChanges = true)
        {
            var entitiesArray = entities as T[] ?? entities.ToArray();
            if (entitiesArray.Any())
                Entities.RemoveRange(entitiesArray);

            if (saveChanges)
                await DbContext.SaveChangesAsync();
        }

        /// <summary>
        /// Get all entities
        /// </summary>
        /// <returns>A task that represents Find async</returns>
        public virtual async Task<IList<T>> GetAllAsync(long maxRecords = 0)
        {
            if (maxRecords == 0)
                return await Entities.ToListAsync();

            return await Entities.Take((int)maxRecords).ToListAsync();
        }

        /// <summary>
        /// Get entity by raw sql statement
        /// </summary>
        /// <param name="sql">Sql statement</param>
        /// <returns>An entity</returns>
        public async Task<T> FromSqlRawWithResult(string sql)
        {
            return await Entities.FromSqlRaw(sql).FirstOrDefaultAsync();
        }

        /// <summary>
        /// Get Context object for full text search.
        /// </summary>
        /// <param name="searchFieldValuePairs">Fields and corresponding values pairs.</param>
        /// <param name="extraFieldValuePairs">Extra fields criteria.</param>
        /// <param name="maxRecords">Maximum records to be returned.</param>
        /// <returns>An entity.</returns>
        public async Task<(IList<T>, string)> FromSqlRawForFTSAsync(KeyValuePair<string, string>[] searchFieldValuePairs,
            KeyValuePair<string, SearchModel>[] extraFieldValuePairs, long maxRecords = 0)
        {
            (string sql, string entryid) = SqlBuilder.CreateQuery(searchFieldValuePairs, extraFieldValuePairs,
                (int)maxRecords, true);

            var entities = await Entities.FromSqlRaw(sql, "").ToListAsync();

            return (entities, entryid);
        }
        /// <summary>
        /// Get Context object for full text search.
        /// </summary>
        /// <param name="sql">Sql ready to be executed.</param>
        /// <returns>An entity.</returns>
        public async Task<IList<T>> FromSqlRawForFTSAsync(string sql)
        {
            return await Entities.FromSqlRaw(sql, "").ToListAsync();
        }

        /// <summary>
        /// Get Context object for full text search.
        /// </summary>
        /// <param name="sql">Sql ready to be executed.</param>
        /// <returns>An entity.</returns>
        public IQueryable<T> FromSqlRawForFTSAsyncEx(string sql)
        {
            return Entities.FromSqlRaw(sql, "");
        }

        /// <summary>
        /// Context to run when you have conditions for sound's pitches
        /// </summary>
        /// <param name="searchFieldValuePairs">Fields and corresponding values pairs.</param>
        /// <param name="extraFieldValuePairs">Extra fields criteria.</param>
        /// <param name="maxRecords">Maximum records to be returned.</param>
        /// <returns>An entity.</returns>
        public async Task<(IList<T>, string)> FromSqlRawForSoundAsync(KeyValuePair<string, string>[] searchFieldValuePairs,
            KeyValuePair<string, SearchModel>[] extraFieldValuePairs, long maxRecords = 0)
        {
            (string sql, string entryid) = SqlBuilder.CreateQuery(searchFieldValuePairs, extraFieldValuePairs,
                (int)maxRecords, false);

            var tiles = await Entities.FromSqlRaw(sql, "").ToListAsync();

            return (tiles, entryid);
        }
        /// <summary>
        /// Context to run when you have conditions for sound's pitches
        /// </summary>
        /// <param name="sql">Sql ready to be executed.</param>
        /// <returns>An entity.</returns>
        public async Task<IList<T>> FromSqlRawForSoundAsync(string sql)
        {
            return await Entities.FromSqlRaw(sql, "").ToListAsync();
        }

        /// <summary>
        /// Context to run when you have conditions for sound's pitches
        /// </summary>
        /// <param name="sql">Sql ready to be executed.</param>
        /// <returns>An entity.</returns>
        public IQueryable<T> FromSqlRawForSoundAsyncEx(string sql)
        {
            return Entities.FromSqlRaw(sql, "");
        }
        /// <summary>
        /// Get entities by raw sql statement.
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public async Task<IList<T>> FromSqlRaw(string sql)
        {
            return await Entities.FromSqlRaw(sql, "").ToListAsync();
        }

        /// <summary>
        /// Get missing sounds by their ids.
        /// </summary>
        /// <param name="ids">Sound ids.</param>
        /// <returns></returns>
        public async Task<IList<T>> FromSqlRawForMissingSoundAsync(long[] ids)
        {
            var sql = SqlBuilder.CreateQuery(ids);
            return await Entities.FromSqlRaw(sql).ToListAsync();
        }

        /// <summary>
        /// Find entity by keys
        /// </summary>
        /// <param name="keyValues">Keys</param>
        /// <returns>Entity</returns>
        public T Find(params object[] keyValues)
        {
            return Entities.Find(keyValues);
        }

        /// <summary>
        /// Find entity by keys
        /// </summary>
        /// <param name="keyValues">Keys</param>
        /// <returns>A task that represents Find async</returns>
        public virtual async Task<T> FindAsync(params object[] keyValues)
        {
            return await Entities.FindAsync(keyValues);
        }

        /// <summary>
        /// Insert entity
        /// </summary>
        /// <param name="entity">Entity</param>
        /// /// <param name="saveChanges"></param>
        /// <returns>A task that represents asynchronous operation</returns>
        public async Task InsertAsync(T entity, bool saveChanges = true)
        {
            await Entities.AddAsync(entity);

            if (saveChanges)
                await DbContext.SaveChangesAsync();
        }

        /// <summary>
        /// Insert entities
        /// </summary>
        /// <param name="entities">Entities</param>
        /// <returns>A task that represents asynchronous operation</returns>
        public async Task InsertRangeAsync(IEnumerable<T> entities, bool saveChanges = true)
        {
            await DbContext.AddRangeAsync(entities);

            if (saveChanges)
                await DbContext.SaveChangesAsync();
        }

        /// <summary>
        /// Update entity
        /// </summary>
        /// /// <param name="entity">Entity</param>
        /// <returns>A task that represents asynchronous operation</returns>
        public Task Update(T entity)
        {
            Entities.Update(entity);
            return Task.CompletedTask;
        }

        public async Task<int> ExecuteSqlRaw(string command, params string[] names)
        {
            return await DbContext.Database.ExecuteSqlRawAsync(command, names);
        }

        public async Task ExecuteNoneQuery(string sql)
        {
            await DbContext.Database.ExecuteSqlRawAsync(sql);
        }

        
    }
}
