/*
 * Wraps the CloudPackSound repository of an injected IUnitOfWork with add, delete, update, read
 * and reload operations. Add, Delete and Update each open their own transaction through the unit
 * of work. They commit on success, and on error they roll back before rethrowing. BeginTransaction
 * and CommitTransaction let a caller open and commit the unit of work's transaction itself around
 * DeleteWithoutTransaction calls, which open none.
 */
using elvezo.Database.Domain.Entities;
using elvezo.Database.Domain.Interfaces;
using elvezo.Database.Domain.Interfaces.Services;
using Microsoft.EntityFrameworkCore;

namespace elvezo.Database.Services;

public class CloudPackSoundService : ICloudPackSoundService
{
    private readonly IUnitOfWork _unitOfWork;

    public CloudPackSoundService(IUnitOfWork unitOfWork) => _unitOfWork = unitOfWork;

    public async Task Add(CloudPackSound import)
    {
        try
        {
            await _unitOfWork.BeginTransaction();
            await _unitOfWork.Repository<CloudPackSound>().InsertAsync(import, true);
            await _unitOfWork.CommitTransaction();
        }
        catch 
        {
            // A failed insert is rolled back and rethrown.
            await _unitOfWork.RollbackTransaction();
            throw;
        }
    }

    public async Task Delete(long? id)
    {
        try
        {
            await _unitOfWork.BeginTransaction();
            var workRepos = _unitOfWork.Repository<CloudPackSound>();
            var current = await workRepos.FindAsync(id);
            // A null from FindAsync becomes a KeyNotFoundException inside the try, so it also ends
            // in a rollback and reaches the caller.
            if (current == null) throw new KeyNotFoundException();
            await workRepos.DeleteAsync(current, true);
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
            var workRepos = _unitOfWork.Repository<CloudPackSound>();
            var current = await workRepos.FindAsync(id);
            if (current == null) throw new KeyNotFoundException();
            await workRepos.DeleteAsync(current, false);
        }
        catch 
        {
            
        }
    }
    /// <summary>
    /// Pairs with CommitTransaction below: work done through the same unit of work between the two
    /// calls shares this one transaction.
    /// </summary>
    public async Task BeginTransaction()
    {
        await _unitOfWork.BeginTransaction();
    }
    
    /// <summary>
    /// A failed commit is rolled back and the exception is rethrown.
    /// </summary>
    public async Task CommitTransaction()
    {
        try
        {
            await _unitOfWork.CommitTransaction();
        }
        catch(Exception)
        {
            await _unitOfWork.RollbackTransaction();
            throw;
        }
    }

    public async Task<IList<CloudPackSound>> GetAll() => await _unitOfWork.Repository<CloudPackSound>().GetAllAsync();

    public async Task<CloudPackSound> GetOne(long? importId) => await _unitOfWork.Repository<CloudPackSound>().FindAsync(importId);
    public async Task Update(CloudPackSound cp)
    {
        try
        {
            await _unitOfWork.BeginTransaction();
            // The lookup key is the incoming entity's idCloudPack. Afterwards only idCloudPack and
            // idSound are copied onto the tracked row.
            var current = await _unitOfWork.Repository<CloudPackSound>().FindAsync(cp.idCloudPack);
            if (current == null)
            {
                throw new KeyNotFoundException();
            }

            current.idCloudPack = cp.idCloudPack;
            current.idSound = cp.idSound;
            
            await _unitOfWork.CommitTransaction();
        }
        catch
        {
            await _unitOfWork.RollbackTransaction();
            throw;
        }
    }

    public void Reload()
    {
        // The entries are copied with ToList before the loop. Every entity the context tracks, of
        // any type, is then reloaded from the database, which discards unsaved changes on it.
        foreach (var entry in _unitOfWork.Repository<CloudPackSound>().DbContext.ChangeTracker.Entries().ToList())
        {
            entry.Reload();
        }
    }

}
