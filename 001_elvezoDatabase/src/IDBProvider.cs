/*
 * Top-level database contract for the application: it opens and closes a connection from a
 * connection string, exposes the DbFactory, and covers reads and writes of sounds, imports, groups
 * and cloud packs. Searches come in list-returning async forms and IQueryable-returning forms; the
 * tuple forms also return a long. Maintenance calls find missing or duplicate files, remove
 * records, relink or remap values, vacuum, rebuild the index, clean up orphans and copy data
 * between database files.
 */
using elvezo.Database.Domain.Entities;
using elvezo.Database.Infrastructure;
using elvezo.Model;
using System.Linq.Expressions;

namespace elvezo.Database
{
    public partial interface IDBProvider
    {
        DbFactory DBFactory { get; }
        /// <summary>
        /// Open takes the connection string; Open, Close, BeginTransaction and CommitTransaction
        /// are synchronous, unlike most members below.
        /// </summary>
        void Open(string connectionString);
        void Close();
        void BeginTransaction();
        void CommitTransaction();
        Task<IList<Sound>> OnGetEditedRecordsAsync();
        Task<IList<Import>> OnGetImportAllAsync();
        Task<IList<ImportSound>> OnGetImportAllSoundAsync(long importId);
        Task<IList<Sound>> OnGetAllSoundInImport(long importId);
        Task<IList<ImportSound>> OnGetImportAllSoundAsync();
        Task<IList<CloudPack>> OnGetCloudPackAllAsync();
        Task<CloudPack?> OnGetCloudPackAsync(long Id);
        Task<IList<CloudPackSound>> OnGetCloudPackAllSoundAsync();
        Task<IList<Group>> OnGetGroupAllAsync();
        Task<IList<GroupSound>> OnGetGroupAllSoundAsync();
        Task<bool> IsDBEmpty();
        Task<long> OnGetTotalCount();
        /// <summary>
        /// The Ex2 form that follows returns an IQueryable with the long instead of an awaited
        /// list.
        /// </summary>
        Task<(IList<Sound>, long)> OnGetFTSSoundAsync(KeyValuePair<string, string>[] searchFieldValuePairs, KeyValuePair<string, elvezo.Model.SearchModel>[] extraFieldValuePairs, long maxRecords);
        (IQueryable<Sound>, long) OnGetFTSSoundAsyncEx2(KeyValuePair<string, string>[] searchFieldValuePairs, KeyValuePair<string, elvezo.Model.SearchModel>[] extraFieldValuePairs, long maxRecords, bool isFTS = true);
        Task<IList<Sound>> OnGetFTSSoundAsyncEx(KeyValuePair<string, string>[] searchFieldValuePairs, KeyValuePair<string, elvezo.Model.SearchModel>[] extraFieldValuePairs, long maxRecords);
        /// <summary>
        /// isFTS defaults to true here but has no default on OnGetSoundAsyncEx2, so calls to that
        /// one must pass it.
        /// </summary>
        Task<(IList<Sound>, long)> OnGetSoundAsync(KeyValuePair<string, string>[] searchFieldValuePairs, KeyValuePair<string, elvezo.Model.SearchModel>[] extraFieldValuePairs, long maxRecords, bool isFTS = true);
        (IQueryable<Sound>, long) OnGetSoundAsyncEx2(KeyValuePair<string, string>[] searchFieldValuePairs, KeyValuePair<string, elvezo.Model.SearchModel>[] extraFieldValuePairs, long maxRecords, bool isFTS);
        Task<IList<Sound>> OnGetSoundAsyncEx(KeyValuePair<string, string>[] searchFieldValuePairs, KeyValuePair<string, elvezo.Model.SearchModel>[] extraFieldValuePairs, long maxRecords);
        Task<IList<Sound>> OnGetSoundAllAsync(long maxRecords);
        Task<IList<Sound>> OnGetSoundFromIdsAsync(long[] ids);
        Task<IList<Sound>> OnGetSoundFromIdsAsync(long ids, int maxRecords = 0);
        Task OnUpdateGroup(Group group);
        Task OnRemoveGroup(Group group);
        Task OnAddGroup(Group group);
        Task<long> AddImport(Import import);
        /// <summary>
        /// Takes both ids as strings, unlike AddImportSoundIdsByPaths, which takes a long import id
        /// and file paths.
        /// </summary>
        Task AddImportSoundId(string importId, string maxId);
        Task AddImportSoundIdsByPaths(long importId, IEnumerable<string> filePaths);
        Task AddImportSound(ImportSound importSound);
        Task AddGroupSoundId(string groupId, string maxId);
        Task ClearAllLocalRecords();
        Task RemoveImport(long importId);
        /// <summary>
        /// The scanners take funcGetFullPath to build a sound's full path and progressAction, a
        /// three-long progress callback; the InImport forms also take an import id.
        /// </summary>
        Task<List<long>> GetMissingFileIds(Func<Sound, string> funcGetFullPath, Action<long, long, long> progressAction);
        Task<List<long>> GetMissingFileIdsInImport(long importId, Func<Sound, string> funcGetFullPath, Action<long, long, long> progressAction);
        Task<List<long>> GetDuplicateFileIds(Func<Sound, string> funcGetFullPath, Action<long, long, long> progressAction);
        Task<List<long>> GetDuplicateFileIdsInImport(long importId, Func<Sound, string> funcGetFullPath, Action<long, long, long> progressAction);
        Task RemoveMissingSoundForRescan(Sound[] sounds, ImportSound[] missingIds, long importId);
        Task OnRemoveSoundWithIds(List<long> ids);
        Task RunVacuum();
        Task OnRemoveSoundFromMaxId(long maxId);
        Task OnUpdateImport(Import import);
        Task OnUpdateCloudPack(CloudPack cloudPack);
        Task OnRelinkSoundPaths(string oldPath, string newPath);
        Task OnUpdateSound(Sound sound);
        Task OnUpdateSounds(List<Sound> sounds);
        Task<IList<Sound>> OnGetAllRecords();
        Task<HashSet<string>> OnGetFieldValues(string fieldName);
        Task<bool> OnRemapping(string from, string to);
        Task<bool> OnRemappingSoundRecords(IList<Sound> allItems, string from, string to);
        Task<string> OnGetSKUFromId(long id);
        Task<string> OnGetTrackTitleFromId(long id);
        Task<bool> RemoveCPDBFromCurrentDB(long idCloudPack);
        Task<long> GetSoundMaxId();
        Task<int> AddSound(Sound sound);
        bool IsReady();
        void OnSync(Action actio);
        Task<long> CopyCollectionDataToNewDB(string dbPath, HashSet<string> files);
        /// <summary>
        /// Takes a cloud-pack database path and the pack's server, display name, SKU, download
        /// path, company, purchase date, description, team and user id as strings, the text columns
        /// of CloudPack, and returns a long.
        /// </summary>
        Task<long> AddCPDBToCurrentDB(string cpDBPath, string serverName, string dispName, string sku, string downloadPath, string companyName, string purchasedDate, string desc, string team, string userId);
        Task<IList<GroupSound>> ReadGroupSound(long? idGroup);
        Task<IList<GroupSound>> GetGroupsForSound(long soundId);
        /// <summary>
        /// AddFilesToGroup takes an array of sound ids, the WithoutTransaction forms a single id;
        /// all these group-membership calls return a bool.
        /// </summary>
        Task<bool> AddFilesToGroup(long? idGroup, long?[]? idSounds);
        Task<bool> AddFilesToGroupWithoutTransaction(long? idGroup, long? idSound);
        Task<bool> ContainsFileToGroup(long? idGroup, long? idSound);
        Task<bool> RemoveFileToGroup(long? idGroup, long? idSound);
        Task<bool> RemoveFileToGroupWithoutTransaction(long? idGroup, long? idSound);
        Task CombineImport(long importId, long targetImportId);
        Task<(long, long)> CreateImportFromDB(string dbPath, string importName);
        void Reload();
        Task<bool> RebuildIndex(string dbPath);
        Task CleanUpOrphansAsync();
    }
}
