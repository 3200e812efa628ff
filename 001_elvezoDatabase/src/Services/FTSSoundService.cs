/*
 * Read side of sound full-text search over the unit of work's repositories. GetAll reads FTSSound
 * rows and converts each one into a Sound. GetOne and the Get and GetEx overloads read Sound
 * through the repository's FromSqlRawForFTS helpers, passing queries, search pairs and maxRecords
 * through unchanged. Reload refreshes tracked entries from the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using elvezo.Database.Domain.Entities;
using elvezo.Database.Domain.Interfaces;
using elvezo.Database.Domain.Interfaces.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using elvezo.Database.Infrastructure;

namespace elvezo.Database.Services
{
    public class FTSSoundService: IFTSSoundService
    {
        private readonly IUnitOfWork _unitOfWork;
        public FTSSoundService(IUnitOfWork unitOfWork) => _unitOfWork = unitOfWork;

        public Task Add(Sound work)
        {
            return Task.CompletedTask;
        }

        public Task Delete(long? workId)
        {
            return Task.CompletedTask;
        }

        public async Task<IList<Sound>> GetAll(long maxRecords = 0)
        {
            // Each FTSSound row is wrapped in a new Sound through its constructor, so the returned
            // list holds Sound objects, not the rows that were read.
            var works = await _unitOfWork.Repository<FTSSound>().GetAllAsync(maxRecords);
            List<Sound> newList = new List<Sound>();
            foreach (var work in works)
            {
                newList.Add(new Sound(work));
            }

            return newList;
        }
        
        public async Task<Sound?> GetOne(long? soundId) => await _unitOfWork.Repository<Sound>().FindAsync(soundId);
       

        public Task Update(Sound work)
        {
            return Task.CompletedTask;
        }

        public async Task<(IList<Sound>, string)> Get(KeyValuePair<string, string>[]? searchFieldValuePairs,
            KeyValuePair<string, Model.SearchModel>[]? extraFieldValuePairs, long maxRecords=0) =>
            await _unitOfWork.Repository<Sound>().FromSqlRawForFTSAsync(searchFieldValuePairs, extraFieldValuePairs, maxRecords);
        public async Task<IList<Sound>> Get(string query) =>
            await _unitOfWork.Repository<Sound>().FromSqlRawForFTSAsync(query);

        /// <summary>
        /// Unlike the Get overloads, this returns the repository's IQueryable without awaiting or
        /// materializing it, so callers can add operators before it runs.
        /// </summary>
        public IQueryable<Sound> GetEx(string query) =>
            _unitOfWork.Repository<Sound>().FromSqlRawForFTSAsyncEx(query);

        public void Reload()
        {
            foreach (var entry in _unitOfWork.Repository<Sound>().DbContext.ChangeTracker.Entries().ToList())
            {
                entry.Reload();
            }
        }

    }
}
