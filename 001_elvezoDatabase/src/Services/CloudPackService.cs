using elvezo.Database.Domain.Entities;
using elvezo.Database.Domain.Interfaces;
using elvezo.Database.Domain.Interfaces.Services;
using Microsoft.EntityFrameworkCore;

namespace elvezo.Database.Services;

/// <summary>
/// Each write runs inside its own unit-of-work transaction.
/// </summary>
public class CloudPackService : ICloudPackService
{
    private readonly IUnitOfWork _unitOfWork;

    public CloudPackService(IUnitOfWork unitOfWork) => _unitOfWork = unitOfWork;

    /// <summary>
    /// If the insert fails, it is rolled back and the exception is rethrown, so the caller is
    /// told about the failure.
    /// </summary>
    public async Task Add(CloudPack import)
    {
        try
        {
            await _unitOfWork.BeginTransaction();
            await _unitOfWork.Repository<CloudPack>().InsertAsync(import, true);
            await _unitOfWork.CommitTransaction();
        }
        catch 
        {
            await _unitOfWork.RollbackTransaction();
            throw;
        }
    }

    public async Task Delete(long? id)
    {
        try
        {
            await _unitOfWork.BeginTransaction();
            var workRepos = _unitOfWork.Repository<CloudPack>();
            var current = await workRepos.FindAsync(id);
            // A missing id throws inside the try, which means it causes a rollback and the
            // exception is rethrown.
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

    /// <summary>
    /// Runs within whatever transaction the caller has open. A missing id or any error is
    /// passed on to the caller.
    /// </summary>
    public async Task DeleteWithoutTransaction(long? id)
    {
        try
        {
            var workRepos = _unitOfWork.Repository<CloudPack>();
            var current = await workRepos.FindAsync(id);
            if (current == null) throw new KeyNotFoundException();
            await workRepos.DeleteAsync(current, true);
        }
        catch 
        {
            throw;
        }
    }


    public async Task<IList<CloudPack>> GetAll() => await _unitOfWork.Repository<CloudPack>().GetAllAsync();

    public async Task<CloudPack> GetOne(long? importId) => await _unitOfWork.Repository<CloudPack>().FindAsync(importId);
    /// <summary>
    /// Only the fields listed below are copied onto the tracked entity. Like Add and Delete, this
    /// method rethrows after rolling back.
    /// </summary>
    public async Task Update(CloudPack cp)
    {
        try
        {
            await _unitOfWork.BeginTransaction();
            var current = await _unitOfWork.Repository<CloudPack>().FindAsync(cp.idCloudPack);
            if (current == null)
            {
                throw new KeyNotFoundException();
            }

            current.DateAdded = cp.DateAdded;
            current.CPName = cp.CPName;
            current.isDimmed = cp.isDimmed;
            current.SKU = cp.SKU;
            current.DownloadPath = cp.DownloadPath;
            current.idGroup = cp.idGroup;
            current.CompanyName = cp.CompanyName;
            current.Desc = cp.Desc;
            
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
        // The entries are snapshotted with ToList before reloading. Reload throws away unsaved
        // edits on every entity this context tracks, not only CloudPacks.
        foreach (var entry in _unitOfWork.Repository<CloudPack>().DbContext.ChangeTracker.Entries().ToList())
        {
            entry.Reload();
        }
    }

}
