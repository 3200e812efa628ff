using elvezo.Database.Domain.Entities;
using elvezo.Database.Domain.Interfaces;
using elvezo.Database.Domain.Interfaces.Services;

namespace elvezo.Database.Services
{
    /// <summary>
    /// Supporting CRUD options from Group EF object
    /// </summary>
    public class GroupsService : IGroupsService
    {
        private readonly IUnitOfWork _unitOfWork;

        public GroupsService(IUnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        /// <summary>
        /// Add Group
        /// </summary>
        /// <param name="group">Supplied DB Group</param>
        public async Task Add(Group group)
        {
            try
            {
                // On any failure the transaction is rolled back and the error rethrown to the
                // caller.
                await _unitOfWork.BeginTransaction();

                //insert the entity
                await _unitOfWork.Repository<Group>()
                                 .InsertAsync(group);

                //commit the transaction to save changes
                await _unitOfWork.CommitTransaction();
            }
            catch
            {
                //if an error occurs, revert to previous state
                await _unitOfWork.RollbackTransaction();
                throw;
            }
        }

        /// <summary>
        /// Deletes the supplied group
        /// </summary>
        /// <param name="id"></param>
        public async Task Delete(long? id)
        {
            try
            {
                await _unitOfWork.BeginTransaction();
                var workRepos = _unitOfWork.Repository<Group>();
                // A missing id throws here and is absorbed by the catch, making delete of an
                // unknown group a no-op.
                var p = await workRepos.FindAsync(id);
                if (p == null)
                    throw new KeyNotFoundException();

                await workRepos.DeleteAsync(p);

                await _unitOfWork.CommitTransaction();
            }
            catch (KeyNotFoundException)
            {
                await _unitOfWork.RollbackTransaction();
            }
            catch
            {
                await _unitOfWork.RollbackTransaction();
                throw;
            }
        }

        /// <summary>
        /// Get all groups
        /// </summary>
        /// <returns>A list of groups</returns>
        public async Task<IList<Group>> GetAll()
        {
            return await _unitOfWork.Repository<Group>()
                .GetAllAsync();
        }

        //get one group by id
        public async Task<Group> GetOne(long? groupId)
        {
            return await _unitOfWork.Repository<Group>()
                .FindAsync(groupId);
        }

        //update the group
        public async Task Update(Group group)
        {
            try
            {
                //start transaction
                await _unitOfWork.BeginTransaction();
                var workRepos = _unitOfWork.Repository<Group>();
                // Found by idGroup, so the supplied group must carry the key of an existing row.
                var grp = await workRepos.FindAsync(group.idGroup);

                //if it doesnt exist, error
                if (grp == null)
                    throw new KeyNotFoundException();

                //update parameters
                grp.GroupName = group.GroupName;
                grp.isDimmed = group.isDimmed;
                grp.Color = group.Color;

                // The three copied fields are saved only if CommitTransaction saves tracked
                // changes.
                await _unitOfWork.CommitTransaction();
            }
            catch
            {
                await _unitOfWork.RollbackTransaction();
                // Rethrown after rollback so callers learn the update failed.
                throw;
            }
        }

        /// <summary>
        /// Reload objects in the context to get most recent updates 
        /// (just a refresh V vital as other programs update db)
        /// </summary>
        public void Reload()
        {
            // Reloads every entry the shared context tracks, of any entity type, and drops any
            // pending changes on them.
            var changedEntries = _unitOfWork.Repository<Group>().DbContext.ChangeTracker.Entries().ToList();
            foreach (var entry in changedEntries)
            {
                entry.Reload();
            }
        }

    }
}
