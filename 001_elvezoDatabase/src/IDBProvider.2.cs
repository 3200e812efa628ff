/*
 * Contract for the sound-library database. It covers opening and closing by connection string,
 * transactions, and async queries and updates over sounds, imports, groups and cloud packs.
 * Searches take field/value pairs, extra SearchModel pairs and a maxRecords argument, in FTS and
 * plain variants. Maintenance methods look for missing or duplicate files through caller-supplied
 * path and progress callbacks. Others relink or remap paths, vacuum, and copy data between
 * database files.
 */
using Microsoft.EntityFrameworkCore.Storage;
using elvezo.Database.Domain.Entities;
using elvezo.Database.Infrastructure;
using elvezo.Model;
using SQLite;

namespace elvezo.Database;

public interface IDBProvider
{
    public DbFactory DBFactory { get;   }
    /// <summary>
    /// Open, Close and the transaction pair are synchronous, unlike the data methods that follow.
    /// </summary>
    public void Open(string connectionString);
    void Close();
    void BeginTransaction();
    void CommitTransaction();

    Task<IList<Sound>> OnGetEditedRecordsAsync();
    Task<IList<Import>> OnGetImportAllAsync();
    
    Task<IList<ImportSound>> OnGetImportAllSoundAsync(long importId);
    Task<IList<Sound>> OnGetAllSoundInImport(long importId);

    Task<IList<ImportSound>> OnGetImportAllSoundAsync();
    
    
    Task<IList<CloudPack>> OnGetCloudPackAllAsync();
    Task<CloudPack>        OnGetCloudPackAsync(long Id);
    Task<IList<CloudPackSound>> OnGetCloudPackAllSoundAsync();
    
    
    Task<IList<Group>> OnGetGroupAllAsync();
    Task<IList<GroupSound>> OnGetGroupAllSoundAsync();
    Task< bool> IsDBEmpty();
    
    Task<long> OnGetTotalCount();
    /// <summary>
    /// The tuple forms return a long beside the sound list; the plain Ex forms return only the
    /// list.
    /// </summary>
    Task<ValueTuple<IList<Sound>, long>> OnGetFTSSoundAsync(
        KeyValuePair<string, string>[] searchFieldValuePairs,
        KeyValuePair<string, SearchModel>[] extraFieldValuePairs, 
        long maxRecords);

    /// <summary>
    /// Synchronous: returns an IQueryable, which LINQ normally runs only when the caller enumerates
    /// it. isFTS defaults to true here but must be given explicitly for OnGetSoundAsyncEx2.
    /// </summary>
    ValueTuple<IQueryable<Sound>, long> OnGetFTSSoundAsyncEx2(
        KeyValuePair<string, string>[] searchFieldValuePairs,
        KeyValuePair<string, SearchModel>[] extraFieldValuePairs, 
        long maxRecords,
        bool isFTS=true
        );
    Task<IList<Sound>> OnGetFTSSoundAsyncEx(
        KeyValuePair<string, string>[] searchFieldValuePairs,
        KeyValuePair<string, SearchModel>[] extraFieldValuePairs, 
        long maxRecords);

    
    Task<ValueTuple<IList<Sound>, long>> OnGetSoundAsync(
        KeyValuePair<string, string>[] searchFieldValuePairs,
        KeyValuePair<string, SearchModel>[] extraFieldValuePairs, 
        long maxRecords,
        bool isFTS = true
        );
    ValueTuple<IQueryable<Sound>, long> OnGetSoundAsyncEx2(
        KeyValuePair<string, string>[] searchFieldValuePairs,
        KeyValuePair<string, SearchModel>[] extraFieldValuePairs, 
        long maxRecords,
        bool isFTS);
    Task<IList<Sound>> OnGetSoundAsyncEx(
        KeyValuePair<string, string>[] searchFieldValuePairs,
        KeyValuePair<string, SearchModel>[] extraFieldValuePairs, 
        long maxRecords);

    Task<IList<Sound>> OnGetSoundAllAsync(long maxRecords);
    /// <summary>
    /// Two overloads: one takes an array of ids, the other a single long named ids plus an optional
    /// maxRecords.
    /// </summary>
    Task<IList<Sound>> OnGetSoundFromIdsAsync(long[] ids);
    Task<IList<Sound>> OnGetSoundFromIdsAsync(long ids, int maxRecords = 0);
    Task OnUpdateGroup(Group group);
    Task OnRemoveGroup(Group group);
    Task OnAddGroup(Group group);
    Task<long> AddImport(Import import);
    /// <summary>
    /// Import and group ids are passed as strings here, although Import.idImport and
    /// GroupSound.idGroup are long?.
    /// </summary>
    Task AddImportSoundId(string importId, string maxId);
    Task AddImportSound(ImportSound importSound);
    Task AddGroupSoundId(string groupId, string maxId);
    Task ClearAllLocalRecords();
    Task RemoveImport(long importId);
    /// <summary>
    /// funcGetFullPath lets the caller build each sound's full path from its record, and
    /// progressAction receives three long values as the check proceeds. The InImport variants
    /// restrict the check to one import id.
    /// </summary>
    Task<List<long>> GetMissingFileIds(Func<Sound, string> funcGetFullPath, Action<long, long, long> progressAction);
    Task<List<long>> GetMissingFileIdsInImport(long importId, Func<Sound, string> funcGetFullPath, Action<long, long, long> progressAction);   
    Task<List<long>> GetDuplicateFileIds(Func<Sound, string> funcGetFullPath, Action<long, long, long> progressAction);
    Task<List<long>> GetDuplicateFileIdsInImport(long importId, Func<Sound, string> funcGetFullPath, Action<long, long, long> progressAction);   

    /// <summary>
    /// Takes the sounds and the ImportSound links to drop, along with the import they belong to.
    /// </summary>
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
    Task<bool> OnRemapping(string? from, string? to);
    Task<bool> OnRemappingSoundRecords(IList<Sound> allItems, string? from, string? to);
    Task<string> OnGetSKUFromId(long id);
    Task<string> OnGetTrackTitleFromId(long id);
 
    Task<bool> RemoveCPDBFromCurrentDB(long idCloudPack);
    Task<long> GetSoundMaxId();
    Task<int> AddSound(Sound sound);
    bool IsReady();
    void OnSync(Action actio);
    Task<long> CopyCollectionDataToNewDB(string dbPath, HashSet<string> files);
    /// <summary>
    /// All parameters after cpDBPath are strings, so swapped arguments still compile. Keep them in
    /// the declared order from serverName through userId.
    /// </summary>
    Task<long> AddCPDBToCurrentDB(string cpDBPath, string serverName, string dispName, string sku, string downloadPath, string companyName, string purchasedDate, string desc, string team, string userId);
    Task<IList<GroupSound>> ReadGroupSound(long? idGroup);
    Task<IList<GroupSound>> GetGroupsForSound(long soundId);
    /// <summary>
    /// AddFilesToGroup takes many sound ids at once, while the WithoutTransaction forms and the
    /// contains and remove checks take a single sound.
    /// </summary>
    Task<bool> AddFilesToGroup(long? idGroup, long?[] idSounds);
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
