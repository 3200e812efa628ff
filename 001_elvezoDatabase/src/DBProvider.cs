/*
 * Implements IDBProvider on a SQLite database through Entity Framework Core, passing most reads
 * and single-row writes to the injected per-table services and running raw SQL directly for bulk
 * deletes, cross-database copies and index rebuilds. Work runs through two kinds of context. The
 * long-lived DbFactory.DbContext is shared by raw statements, transactions and change-tracker
 * clears, while short-lived contexts from CreateNewContext serve the import methods and are
 * disposed on return. Most public methods catch their own exceptions, log them, and return an
 * empty list, 0, false or null instead of throwing. The two database-merge methods follow a fixed
 * order: read the current maximum sound id, copy rows in, then link every id above that mark to a
 * new import or cloud pack. BeginTransaction and CommitTransaction are used as a pair around
 * multi-row edits and both go through the sound service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using elvezo.Database.Domain.Entities;
using elvezo.Database.Domain.Interfaces.Services;
using elvezo.Database.Infrastructure;
using elvezo.Database.Services;
using elvezo.Helper;
using elvezo.Model;
using elvezo.Model.Enums;
using elvezo.Model.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using LogEventType = elvezo.Helper.LogEventType;

namespace elvezo.Database;

public partial class DBProvider : IDBProvider
{
    /// <summary>
    /// Per-table services. Reads and single-row writes go through these, while bulk SQL bypasses
    /// them and runs on the shared context of _dbFactory.
    /// </summary>
    private readonly ISoundService _soundService;
    private readonly IFTSSoundService _ftsSoundService;
    private readonly IImportsService _importsService;
    private readonly IImportSoundService _importSoundService;
    private readonly IGroupsService _groupsService;
    private readonly IGroupSoundService _groupSoundService;

    private readonly ICloudPackService _cloudPackService;
    private readonly ICloudPackSoundService _cloudPackSoundService;

    /// <summary>
    /// Supplies two things: the long-lived DbContext that this class uses for raw SQL, transactions
    /// and ChangeTracker.Clear calls, and CreateNewContext for short-lived contexts that are
    /// disposed at the end of a method.
    /// </summary>
    private readonly DbFactory _dbFactory;
    public DbFactory DBFactory => _dbFactory;

    /// <summary>
    /// Only stores the injected services. No database work happens until Open or another method is
    /// called.
    /// </summary>
    public DBProvider(ISoundService soundService, IFTSSoundService ftsSoundService, IImportsService importsService, IImportSoundService importSoundService, ICloudPackService cloudPacksService, ICloudPackSoundService cloudPackSoundService, IGroupsService groupsService, IGroupSoundService groupSoundService, DbFactory dbFactory)
    {
        _soundService = soundService;
        _ftsSoundService = ftsSoundService;
        _importsService = importsService;
        _importSoundService = importSoundService;
        _cloudPackService = cloudPacksService;
        _cloudPackSoundService = cloudPackSoundService;
        _groupsService = groupsService;
        _groupSoundService = groupSoundService;
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// Normalises the stored import folder lists. An import is written back in two cases: its drive
    /// flag was cleared on macOS, or its FolderPath, which did not yet hold the separator, was
    /// re-split and de-duplicated. The first exception ends the loop, so imports after the failing
    /// one are left unprocessed.
    /// </summary>
    public void Open(string connectionString)
    {
        try
        {
            // Blocks on the async GetAll through .Result, so this runs synchronously. Any failure
            // arrives wrapped in an AggregateException, and its Message is what gets logged.
            var imports = _importsService.GetAll().Result;
            foreach (var importItem in imports)
            {
                bool isUpdate = false;
                // A useDriveId of 1 is cleared to 0 only on macOS. On other platforms the flag is
                // left as stored.
                if (importItem.useDriveId == 1 && Utils.IsMacOS())
                {
                    importItem.useDriveId = 0;
                    isUpdate = true;
                }

                var importPath = importItem.FolderPath;
                // The null-conditional turns a null FolderPath into null, and null != false is
                // true. So both null paths and paths that already hold the $$$ separator skip
                // re-splitting, and they are saved only if the drive flag changed above. An empty
                // string does not contain the separator and goes on to be split.
                if (importPath?.Contains("$$$") != false)
                {
                    if (isUpdate)
                    {
                        _importsService.Update(importItem).GetAwaiter().GetResult();
                    }
                    continue;
                }
                
                // Any other path goes through Utils.SplitPaths and is stored again joined with
                // $$$, with duplicates removed. It is written back even when the text ends up
                // unchanged.
                var folderPaths = Utils.SplitPaths(importPath).Distinct();
                importItem.FolderPath = string.Join("$$$", folderPaths.Distinct().ToArray());
                _importsService.Update(importItem).GetAwaiter().GetResult();
            }
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
    }

    public void Close()
    {
    }

   

    public void OnSync(Action action)
    {
    }

    /// <summary>
    /// Deletes every sound row with a non-zero is_cloudpack, along with all cloudpacks_sound links
    /// and all cloudpacks rows, as one multi-statement batch on the shared context. No statement
    /// here touches imports, groups or sounds whose is_cloudpack is 0.
    /// </summary>
    public async Task CleanUpOrphansAsync()
    {
        try
        {
            string query = @"DELETE FROM sound WHERE is_cloudpack <> 0;DELETE FROM cloudpacks_sound;DELETE FROM cloudpacks";

            await _dbFactory.DbContext.Database.ExecuteSqlRawAsync(query);
            // ExecuteSqlRawAsync applies its statements at once. SaveChanges here only flushes
            // entities that the shared context is already tracking.
            _dbFactory.DbContext.SaveChanges();
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
    }

    /// <summary>
    /// Uses a fresh context that is disposed when the method ends, and reads with AsNoTracking. The
    /// returned Import objects are therefore not tracked, and later edits need an explicit update
    /// such as OnUpdateImport.
    /// </summary>
    public async Task<IList<Import>> OnGetImportAllAsync()
    {
        try
        {
            await using var context = _dbFactory.CreateNewContext();
            var importsQuery   = context.Set<Import>().AsNoTracking();
            var importsList = await importsQuery.ToListAsync();
            return importsList;
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
        return new List<Import>();
    }

    /// <summary>
    /// Returns the links for a single import. Errors also yield an empty list, which callers cannot
    /// tell apart from an import that has no sounds.
    /// </summary>
    public async Task<IList<ImportSound>> OnGetImportAllSoundAsync(long importId)
    {
        try
        {
            var importSounds = await _importSoundService.GetImportAll(importId);
            return importSounds.ToList();
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
        return new List<ImportSound>();
    }

    /// <summary>
    /// Returns the full Sound rows linked to importId through imports_sound, in one raw query. The
    /// select list normalises columns before mapping. Empty or NULL bit_depth, channels,
    /// sample_rate and sync_point become 0, and an empty or NULL rating becomes 3. Timecode and the
    /// is_ flags default to 0. colorcode is taken from the groups row whose groupname equals the
    /// sound's [group] column.
    /// </summary>
    public async Task<IList<Sound>> OnGetAllSoundInImport(long importId)
    {
        try
        {
            // In SQLite the word nolock after FROM sound is parsed as a table alias for sound.
            var sql = @"SELECT id,path,filename,description,length,case when bit_depth='' or bit_depth is null then 0 else bit_depth end as bit_depth,case when channels='' or channels is null then 0 else channels end as channels,date_added,case when sample_rate='' or sample_rate is null then 0 else sample_rate end as sample_rate,type,cd_title, artist, coding_history, original_date, originator_ref, originator,ifnull(timecode,0) as timecode,subcategory, category, comments, episode, frame_rate, [group], library, location, project_name,case when rating='' or rating is null then 3 else rating end as rating, tape, scene,case when sync_point='' or sync_point is null then 0 else sync_point end as sync_point, take,track_title, composer, designer, publisher, folder, genre,keywords,copyright,recordist,manufacturer,notes,microphone,directory, origination_time,unique_id,bpm,mood,short_id,cue_number,style,markers,ifnull(is_edited,0) as is_edited,ifnull(is_split,0) as is_split, ifnull(is_cloudpack, 0) as is_cloudpack,user1,user2,user3,user4,user5,user6,user7,user8,dummy,(select color from groups where groupname=[group]) as colorcode FROM sound nolock WHERE id in (select idSound from imports_sound where idImport=" + importId.ToString() + ")";

            return await _soundService.FromSqlRaw(sql);
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
        return new List<Sound>();
    }

    /// <summary>
    /// This overload takes no id and returns the links for every import.
    /// </summary>
    public async Task<IList<ImportSound>> OnGetImportAllSoundAsync()
    {
        try
        {
            var importSounds = await _importSoundService.GetImportAll();
            return importSounds.ToList();
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
        return new List<ImportSound>();
    }

    public async Task<IList<CloudPack>> OnGetCloudPackAllAsync()
    {
        try
        {
            var results = await _cloudPackService.GetAll();
            return results.ToList();
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
        return new List<CloudPack>();
    }

    /// <summary>
    /// Returns null in two cases: GetOne itself returns null, or the lookup throws and is logged.
    /// </summary>
    public async Task<CloudPack?> OnGetCloudPackAsync(long Id)
    {
        try
        {
            var results = await _cloudPackService.GetOne(Id);
            return results;
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
        return null;
    }

    public async Task<IList<CloudPackSound>> OnGetCloudPackAllSoundAsync()
    {
        try
        {
            var cpSounds = await _cloudPackSoundService.GetAll();
            return cpSounds.ToList();
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
        return new List<CloudPackSound>();
    }

    public async Task<IList<Group>> OnGetGroupAllAsync()
    {
        try
        {
            return await _groupsService.GetAll();
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
        return new List<Group>();
    }

    public async Task<IList<GroupSound>> OnGetGroupAllSoundAsync()
    {
        try
        {
            var groupSounds = await _groupSoundService.GetAll();
            return groupSounds.ToList();
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
        return new List<GroupSound>();
    }

    /// <summary>
    /// Reads at most one sound row. An empty table returns true. A query error is logged and
    /// returns false, so a failure reads as a non-empty database.
    /// </summary>
    public async Task<bool> IsDBEmpty()
    {
        try
        {
            var soundList = await _dbFactory.DbContext.Set<Sound>().FromSqlRaw("SELECT * FROM sound LIMIT 1", "").ToListAsync();
            return soundList.Count == 0;
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
        return false;
    }
    

    /// <summary>
    /// Counts rows of v_sound rather than sound, so the count reflects the table that RebuildIndex
    /// recreates. Runs synchronously on the shared context and wraps the value in a completed task.
    /// On error 0 is returned.
    /// </summary>
    public Task<long> OnGetTotalCount()
    {
        try
        {
            // COUNT always returns exactly one row, so results[0] exists whenever the query itself
            // succeeds.
            var results = _dbFactory.DbContext.Database.SqlQueryRaw<long>("SELECT count(rowid) FROM v_sound").ToList();
            return Task.FromResult(results[0]);
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
        return Task.FromResult<long>(0);
    }

    /// <summary>
    /// SearchParser.BuildQuery returns a row query and a matching count query. The rows come from
    /// the full-text service and the count runs separately on the shared context, so the two
    /// numbers come from two independent statements. maxRecords is narrowed to int before it is
    /// passed on.
    /// </summary>
    public async Task<(IList<Sound>, long)> OnGetFTSSoundAsync(KeyValuePair<string, string>[] searchFieldValuePairs, KeyValuePair<string, SearchModel>[] extraFieldValuePairs, long maxRecords)
    {
        // Declared outside the try so the catch can log the SQL that failed. It stays empty if
        // BuildQuery itself throws.
        var query = string.Empty;
        try
        {
            
            (string sqlQuery, string countQuery) = SearchParser.BuildQuery(searchFieldValuePairs, extraFieldValuePairs, (int)maxRecords);
            query = sqlQuery;
            Helper.Utils.DeepLogWrite($"Query: {query}");
            var results = await _ftsSoundService.Get(sqlQuery);
            // ToList()[0] expects the count query to return a row. An empty result throws, and the
            // whole call then returns an empty list with count 0.
            var count   = _dbFactory.DbContext.Database.SqlQueryRaw<long>(countQuery).ToList()[0];
            return (results, count);
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Debug, "Query: " + query);
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
        return (new List<Sound>(), 0);
    }

    /// <summary>
    /// Synchronous variant that returns the query object from GetEx instead of a materialised list,
    /// together with the count, which is materialised at once. isFTS is passed on to BuildQuery,
    /// whereas the async FTS variant above calls BuildQuery without it.
    /// </summary>
    public (IQueryable<Sound>, long) OnGetFTSSoundAsyncEx2(KeyValuePair<string, string>[] searchFieldValuePairs, KeyValuePair<string, SearchModel>[] extraFieldValuePairs, long maxRecords, bool isFTS = true)
    {
        try
        {
            (string sqlQuery, string countQuery) = SearchParser.BuildQuery(searchFieldValuePairs, extraFieldValuePairs, (int)maxRecords, isFTS);
            var results = _ftsSoundService.GetEx(sqlQuery);
            var count   = _dbFactory.DbContext.Database.SqlQueryRaw<long>(countQuery).ToList()[0];
            return (results, count);
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
        // On failure an empty in-memory list is returned as IQueryable, so callers can still
        // enumerate the result.
        return (new List<Sound>().AsQueryable(), 0);
    }

    /// <summary>
    /// Returns rows only, without a count, using the same BuildQuery call as the FTS methods above.
    /// </summary>
    public async Task<IList<Sound>> OnGetFTSSoundAsyncEx(KeyValuePair<string, string>[] searchFieldValuePairs, KeyValuePair<string, SearchModel>[] extraFieldValuePairs, long maxRecords)
    {
        try
        {
            (string sqlQuery, string countQuery) = SearchParser.BuildQuery(searchFieldValuePairs, extraFieldValuePairs, (int)maxRecords);
            return await _ftsSoundService.Get(sqlQuery);
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
        return new List<Sound>();
    }

    /// <summary>
    /// Same flow as OnGetFTSSoundAsync, but reads through the plain sound service and passes isFTS,
    /// which defaults to true, to BuildQuery. The SQL is deep-logged before it runs and logged
    /// again at Debug if anything fails.
    /// </summary>
    public async Task<(IList<Sound>, long)> OnGetSoundAsync(KeyValuePair<string, string>[] searchFieldValuePairs, KeyValuePair<string, SearchModel>[] extraFieldValuePairs, long maxRecords, bool isFTS = true)
    {
        var query = "";
        try
        {
            (string sqlQuery, string countQuery) = SearchParser.BuildQuery(searchFieldValuePairs, extraFieldValuePairs, (int)maxRecords, isFTS);
            Helper.Utils.DeepLogWrite($"Query: {sqlQuery}");
            query = sqlQuery;
            var results = await _soundService.Get(sqlQuery);
            var count   = _dbFactory.DbContext.Database.SqlQueryRaw<long>(countQuery).ToList()[0];
            return (results, count);
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
            Helper.Utils.LogWrite(LogEventType.Debug,"Query: " + query);
        }
        return (new List<Sound>(), 0);
    }

    public (IQueryable<Sound>, long) OnGetSoundAsyncEx2(KeyValuePair<string, string>[] searchFieldValuePairs, KeyValuePair<string, SearchModel>[] extraFieldValuePairs, long maxRecords, bool isFTS)
    {
        try
        {
            (string sqlQuery, string countQuery) = SearchParser.BuildQuery(searchFieldValuePairs, extraFieldValuePairs, (int)maxRecords, isFTS);
            var results = _soundService.GetEx(sqlQuery);
            var count   = _dbFactory.DbContext.Database.SqlQueryRaw<long>(countQuery).ToList()[0];
            return (results, count);
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
        return (new List<Sound>().AsQueryable(), 0);
    }

    public async Task<IList<Sound>> OnGetSoundAsyncEx(KeyValuePair<string, string>[] searchFieldValuePairs, KeyValuePair<string, SearchModel>[] extraFieldValuePairs, long maxRecords)
    {
        try
        {
            (string sqlQuery, string countQuery) = SearchParser.BuildQuery(searchFieldValuePairs, extraFieldValuePairs, (int)maxRecords);
            return await _soundService.Get(sqlQuery);
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
        return new List<Sound>();
    }
    
    //5.	Edited Records  -------------------------------
    public async Task<IList<Sound>> OnGetEditedRecordsAsync()
    {
        try
        {
            var results = await _soundService.GetAll();
            return results.Where(x => x.is_edited == 1).ToList();
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
        return new List<Sound>();
    }
    
    //6.	Get All Records  -------------------------------
    public async Task<IList<Sound>> OnGetSoundAllAsync(long maxRecords)
    {
        try
        {
            return await _soundService.GetAll(maxRecords);
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
        return new List<Sound>();
    }

    /// <summary>
    /// Returns whatever the service finds for the given ids. Errors give an empty list.
    /// </summary>
    public async Task<IList<Sound>> OnGetSoundFromIdsAsync(long[] ids)
    {
        try
        {
            var results = await _soundService.Get(ids);
            return results;
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
        return new List<Sound>();
    }

    /// <summary>
    /// The ids parameter is a single lower bound. Every sound with id &gt;= ids is returned, in the
    /// order GetAll(0) yields them, then cut to maxRecords when that is non-zero. Example: ids 100
    /// with maxRecords 10 returns the first ten sounds with id 100 or above, while maxRecords 0
    /// returns all of them. A negative maxRecords makes Take return an empty list.
    /// </summary>
    public async Task<IList<Sound>> OnGetSoundFromIdsAsync(long ids, int maxRecords = 0)
    {
        try
        {
            if (maxRecords == 0)
            {
                var res =  await _soundService.GetAll(0);
                return res.Where(x => x.id >= ids).ToList();    
            }
            var results = await _soundService.GetAll(0);
            var sounds  = results.Where(x => x.id >= ids).ToList();
            return sounds.Take(maxRecords).ToList();
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
        return new List<Sound>();
    }

    /// <summary>
    /// Group writes depend on the current session's permissions. When Collection_Update is not
    /// allowed, the denial is logged as a warning and nothing is written.
    /// </summary>
    public async Task OnUpdateGroup(Group group)
    {
        if (!UserSessionManager.Instance.CanPerformOperation(OperationType.Collection_Update))
        {
            var message = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.Collection_Update);
            Helper.Utils.LogWrite(LogEventType.Warn, $"Permission Denied: {message}");
            return;
        }

        try
        {
           await _groupsService.Update(group);
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
    }

    /// <summary>
    /// Needs Collection_Delete, and a group with no idGroup is ignored. After the delete the shared
    /// context is saved and its change tracker cleared, so every entity it was tracking is detached
    /// before later reads on that context.
    /// </summary>
    public async Task OnRemoveGroup(Group group)
    {
        if (!UserSessionManager.Instance.CanPerformOperation(OperationType.Collection_Delete))
        {
            var message = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.Collection_Delete);
            Helper.Utils.LogWrite(LogEventType.Warn, $"Permission Denied: {message}");
            return;
        }

        try
        {
            if (group.idGroup != null)
            {
                await _groupsService.Delete(group.idGroup.Value);
                await _dbFactory.DbContext.SaveChangesAsync();
                _dbFactory.DbContext.ChangeTracker.Clear();
            }
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
    }

    /// <summary>
    /// Needs Collection_Create. A denial is logged and the group is not added.
    /// </summary>
    public async Task OnAddGroup(Group group)
    {
        if (!UserSessionManager.Instance.CanPerformOperation(OperationType.Collection_Create))
        {
            var message = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.Collection_Create);
            Helper.Utils.LogWrite(LogEventType.Warn, $"Permission Denied: {message}");
            return;
        }

        try
        {
           await _groupsService.Add(group);
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
    }

    /// <summary>
    /// Assigns the new import id itself rather than leaving it to the database. It reads
    /// MAX(idImport) on a fresh context and adds 1, so an empty table gives 1 and a maximum of 7
    /// gives 8. Returns the id, or 0 when Import_Create is denied or anything fails. Callers such
    /// as CreateImportFromDB treat 0 as meaning no import was made.
    /// </summary>
    public async Task<long> AddImport(Import import)
    {
        if (!UserSessionManager.Instance.CanPerformOperation(OperationType.Import_Create))
        {
            var message = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.Import_Create);
            Helper.Utils.LogWrite(LogEventType.Warn, $"Permission Denied: {message}");
            return 0;
        }

        try
        {
            await using var context = _dbFactory.CreateNewContext();
         
            // The column is aliased [Value] because EF Core's SqlQueryRaw for a scalar type
            // expects the result column to be named Value. IFNULL turns the NULL that MAX returns
            // on an empty table into 0.
            var newIdImport = context.Database.SqlQueryRaw<long>("SELECT IFNULL(MAX(idImport), 0) AS [Value] FROM imports").ToList();
            import.idImport = (long)(newIdImport[0] + 1);
            context.Set<Import>().Add(import);
            await context.SaveChangesAsync();

            if (import.idImport != null)
            {
                return import.idImport.Value;
            }
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
        return 0;
    }

    /// <summary>
    /// Links every sound whose id is at least maxId to importId, in one INSERT ... SELECT. Both
    /// values arrive as strings, are bound as parameters and are then CAST to INTEGER in SQL.
    /// Example: importId "5" and maxId "1201" link sounds 1201, 1202 and onward to import 5.
    /// CreateImportFromDB uses this to tie freshly copied rows to their import.
    /// </summary>
    public async Task AddImportSoundId(string importId, string maxId)
    {
        string query = "INSERT INTO imports_sound(idImport,idSound) SELECT CAST(@importId AS INTEGER), id FROM sound WHERE id >= CAST(@maxId AS INTEGER)";
        try
        {
            await using var context = _dbFactory.CreateNewContext();
            await context.Database.ExecuteSqlRawAsync(query, new SqliteParameter("@importId", importId), new SqliteParameter("@maxId", maxId));
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
    }

    /// <summary>
    /// Links sounds that are already in the table to importId by matching their path column against
    /// filePaths. Paths go in batches of 500 bound parameters, which keeps each statement below
    /// SQLite's long-standing default cap of 999 host parameters. A path with no matching sound row
    /// adds nothing.
    /// </summary>
    public async Task AddImportSoundIdsByPaths(long importId, IEnumerable<string> filePaths)
    {
        // filePaths is enumerated here for the count and again by ToList below, so a lazily built
        // sequence is evaluated twice.
        Utils.DeepLogWrite($"AddImportSoundIdsByPaths: Linking existing sounds to importId={importId}, fileCount={filePaths.Count()}");
        try
        {
            await using var context = _dbFactory.CreateNewContext();
            var pathList = filePaths.ToList();
            const int batchSize = 500;
            int linked = 0;
            for (int i = 0; i < pathList.Count; i += batchSize)
            {
                var batch = pathList.Skip(i).Take(batchSize).ToList();
                // Parameter names use the overall index i + idx rather than the index within the
                // batch. With 1200 paths the batches use @p0-@p499, @p500-@p999 and @p1000-@p1199.
                var paramNames = string.Join(",", batch.Select((_, idx) => $"@p{i + idx}"));
                // INSERT OR IGNORE skips a row that would break a uniqueness or other constraint
                // on imports_sound, instead of failing the whole batch.
                var query = $"INSERT OR IGNORE INTO imports_sound(idImport, idSound) SELECT {importId}, id FROM sound WHERE path IN ({paramNames})";
                var parameters = batch.Select((p, idx) => new SqliteParameter($"@p{i + idx}", p)).ToArray();
                // linked sums the row counts that each batch reports as changed. It is only
                // written to the deep log.
                linked += await context.Database.ExecuteSqlRawAsync(query, parameters);
            }
            Utils.DeepLogWrite($"AddImportSoundIdsByPaths: Linked {linked} sounds to importId={importId}");
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Error, $"AddImportSoundIdsByPaths failed: {ex.Message}");
            Utils.DeepLogWrite($"AddImportSoundIdsByPaths exception: {ex}");
        }
    }

    public async Task AddImportSound(ImportSound importSound)
    {
        try
        {
            await _importSoundService.AddWithoutTransaction(importSound);
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
    }

    /// <summary>
    /// Group version of AddImportSoundId: links every sound with id &gt;= maxId to groupId. The two
    /// strings are concatenated into the SQL as given, so they must be numeric text. Runs through
    /// the group-sound service and then saves the shared context.
    /// </summary>
    public async Task AddGroupSoundId(string groupId, string maxId)
    {
        string query = "INSERT INTO groups_sound(idGroup,idSound) SELECT " + groupId + ", id FROM sound WHERE id >= " + maxId;
        try
        {
            await _groupSoundService.ExecuteNoneQuery(query);
            _dbFactory.DbContext.SaveChanges();
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
    }

    /// <summary>
    /// Removes every Import row through a fresh context. With no imports nothing is saved. This
    /// method issues no statement against sounds or the link tables.
    /// </summary>
    public async Task ClearAllLocalRecords()
    {
        Utils.DeepLogWrite("ClearAllLocalRecords: Starting...");
        try
        {
            await using var context = _dbFactory.CreateNewContext();

            var imports = await context.Set<Import>().ToListAsync();
            Utils.DeepLogWrite($"ClearAllLocalRecords: Found {imports.Count} imports to remove");

            if (imports.Count > 0)
            {
                context.Set<Import>().RemoveRange(imports);
                await context.SaveChangesAsync();
            }

            Utils.DeepLogWrite("ClearAllLocalRecords: Completed");
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Error, $"ClearAllLocalRecords failed: {ex.Message}");
            Utils.DeepLogWrite($"ClearAllLocalRecords exception: {ex}");
        }
    }

    /// <summary>
    /// Loads the import first. A missing id is deep-logged and the method returns without error. An
    /// existing import is removed and saved on a fresh context.
    /// </summary>
    public async Task RemoveImport(long importId)
    {
        Utils.DeepLogWrite($"RemoveImport: Starting removal of importId={importId}");
        try
        {
            await using var context = _dbFactory.CreateNewContext();
            
            // Get the import record first to verify it exists
            var import = await context.Set<Import>()
                .FirstOrDefaultAsync(s => s.idImport == importId);

            if (import == null)
            {
                Utils.DeepLogWrite($"RemoveImport: Import with id={importId} not found in database");
                return;
            }

            // Remove the import
            context.Set<Import>().Remove(import);
            await context.SaveChangesAsync();
            
            Utils.DeepLogWrite($"RemoveImport: Successfully removed importId={importId}");
        }
        catch (Exception ex)
        {
            Utils.LogWrite(LogEventType.Error, $"RemoveImport failed for importId={importId}: {ex.Message}");
            Utils.DeepLogWrite($"RemoveImport exception: {ex}");
        }
    }

    /// <summary>
    /// The first mapping whose key prefixes the path wins, and mappings with an empty key or value
    /// are ignored. Example: key "D:\SFX" and value "E:\Lib" turn "d:\sfx\rain.wav" into
    /// "E:\Lib\rain.wav". Only the prefix is rewritten.
    /// </summary>
    private string GetRemappingPath(string sPath, KeyValuePair<string, string>[] pathMappings)
    {
        try
        {
            // Mappings are tried in array order and the first match wins. So with keys "D:\" and
            // "D:\SFX" listed in that order, "D:\SFX\a.wav" is rewritten by the shorter key. A
            // null sPath throws inside the try, is logged, and null is returned.
            foreach (var mapping in pathMappings)
            {
                if (!string.IsNullOrEmpty(mapping.Key) && !string.IsNullOrEmpty(mapping.Value))
                {
                    // The match ignores case using the invariant culture, but the replacement
                    // keeps the rest of sPath exactly as written.
                    if (sPath.StartsWith(mapping.Key, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return mapping.Value + sPath.Substring(mapping.Key.Length);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
        return sPath;
    }

    /// <summary>
    /// Scans sounds and returns the ids whose file is absent on disk, using funcGetFullPath to
    /// build each path. Rows whose folder or path the Encryption helpers report as encrypted or as
    /// HTTP files are skipped entirely. On every 25th checked row, progressAction receives the
    /// total rows loaded, the checked rows so far and the misses so far.
    /// </summary>
    public async Task<List<long>> GetMissingFileIds(Func<Sound, string> funcGetFullPath, Action<long, long, long> progressAction)
    {
        try
        {
            List<long> missingIds = new List<long>();
            // The WHERE clause compares the raw is_split column, so rows whose is_split is NULL
            // are excluded as well, because a comparison with NULL is never true in SQL. The
            // ifnull in the select list does not reach the WHERE clause.
            var sql = "SELECT id,path,filename,description,length,case when bit_depth='' or bit_depth is null then 0 else bit_depth end as bit_depth,case when channels='' or channels is null then 0 else channels end as channels,date_added,case when sample_rate='' or sample_rate is null then 0 else sample_rate end as sample_rate,type,cd_title, artist, coding_history, original_date, originator_ref, originator,ifnull(timecode,0) as timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name,case when rating='' or rating is null then 3 else rating end as rating, tape, scene,case when sync_point='' or sync_point is null then 0 else sync_point end as sync_point, take, track_title, composer, designer, publisher, folder, genre,keywords,copyright,recordist,manufacturer,notes,microphone,directory, origination_time,unique_id,bpm,mood,short_id,cue_number,style,markers,ifnull(is_edited,0) as is_edited,ifnull(is_split,0) as is_split, ifnull(is_cloudpack, 0) as is_cloudpack,user1,user2,user3,user4,user5,user6,user7,user8,dummy,(select color from groups where groupname=[group]) as colorcode  FROM sound nolock Where is_split != -2;";
            var sounds = await _soundService.FromSqlRaw(sql);
            var count = sounds.Count;
            var index = 0;
            foreach (var sound in sounds)
            {
                if (!Encryption.IsEncrypt(sound.folder) && !Encryption.IsEncrypt(sound.path) && !Encryption.IsHttpFile(sound.folder) && !Encryption.IsHttpFile(sound.path))
                {
                    if (!File.Exists(funcGetFullPath.Invoke(sound)))
                    {
                        if (sound.id != null) missingIds.Add(sound.id.Value);
                    }
                    // index counts only checked rows, while count includes skipped ones. Progress
                    // is therefore reported at index 0, 25, 50 and so on, and may never reach
                    // count. The report comes after the check, so the first report already
                    // includes the first row's result.
                    if (index % 25 == 0) progressAction?.Invoke(count, index, missingIds.Count);
                    index++;
                }
            }
            return missingIds;
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
        return new List<long>();
    }

    /// <summary>
    /// Same scan as GetMissingFileIds, limited to sounds linked to importId through imports_sound.
    /// The same is_split filter, skip rules and 25-row progress pace apply.
    /// </summary>
    public async Task<List<long>> GetMissingFileIdsInImport(long importId, Func<Sound, string> funcGetFullPath, Action<long, long, long> progressAction)
    {
        try
        {
            List<long> missingIds = new List<long>();
            var sql = "SELECT id,path,filename,description,length,case when bit_depth='' or bit_depth is null then 0 else bit_depth end as bit_depth,case when channels='' or channels is null then 0 else channels end as channels,date_added,case when sample_rate='' or sample_rate is null then 0 else sample_rate end as sample_rate,type,cd_title, artist, coding_history, original_date, originator_ref, originator,ifnull(timecode,0) as timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name,case when rating='' or rating is null then 3 else rating end as rating, tape, scene,case when sync_point='' or sync_point is null then 0 else sync_point end as sync_point, take, track_title, composer, designer, publisher, folder, genre,keywords,copyright,recordist,manufacturer,notes,microphone,directory, origination_time,unique_id,bpm,mood,short_id,cue_number,style,markers,ifnull(is_edited,0) as is_edited,ifnull(is_split,0) as is_split, ifnull(is_cloudpack, 0) as is_cloudpack,user1,user2,user3,user4,user5,user6,user7,user8,dummy,(select color from groups where groupname=[group]) as colorcode  FROM sound nolock Where is_split!=-2 AND id In (Select idSound From imports_sound Where idImport=" + importId.ToString() + ");";
            var sounds = await _soundService.FromSqlRaw(sql);
            var count = sounds.Count;
            var index = 0;
            foreach (var sound in sounds)
            {
                if (!Encryption.IsEncrypt(sound.folder) && !Encryption.IsEncrypt(sound.path) && !Encryption.IsHttpFile(sound.folder) && !Encryption.IsHttpFile(sound.path))
                {
                    if (!File.Exists(funcGetFullPath.Invoke(sound)))
                    {
                        if (sound.id != null) missingIds.Add(sound.id.Value);
                    }
                    if (index % 25 == 0) progressAction?.Invoke(count, index, missingIds.Count);
                    index++;
                }
            }
            return missingIds;
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
        return new List<long>();
    }

    /// <summary>
    /// Returns the ids of sounds whose full path, as built by funcGetFullPath, was already produced
    /// by an earlier row. The first row for a path is kept and every later one is reported, in
    /// whatever order the query returns rows. The HashSet uses the default ordinal, case-sensitive
    /// comparer, so "C:\A.wav" and "c:\a.wav" are not treated as duplicates.
    /// </summary>
    public async Task<List<long>> GetDuplicateFileIds(Func<Sound, string> funcGetFullPath, Action<long, long, long> progressAction)
    {
        try
        {
            HashSet<string> duplicateFolders = new HashSet<string>();
            List<long> duplicateIds = new List<long>();
            var sql = "SELECT id,path,filename,description,length,case when bit_depth='' or bit_depth is null then 0 else bit_depth end as bit_depth,case when channels='' or channels is null then 0 else channels end as channels,date_added,case when sample_rate='' or sample_rate is null then 0 else sample_rate end as sample_rate,type,cd_title, artist, coding_history, original_date, originator_ref, originator,ifnull(timecode,0) as timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name,case when rating='' or rating is null then 3 else rating end as rating, tape, scene,case when sync_point='' or sync_point is null then 0 else sync_point end as sync_point, take, track_title, composer, designer, publisher, folder, genre,keywords,copyright,recordist,manufacturer,notes,microphone,directory, origination_time,unique_id,bpm,mood,short_id,cue_number,style,markers,ifnull(is_edited,0) as is_edited,ifnull(is_split,0) as is_split, ifnull(is_cloudpack, 0) as is_cloudpack,user1,user2,user3,user4,user5,user6,user7,user8,dummy,(select color from groups where groupname=[group]) as colorcode  FROM sound nolock Where is_split!=-2 ;";
            var sounds = await _soundService.FromSqlRaw(sql);
            var count = sounds.Count;
            var index = 0;
            foreach (var sound in sounds)
            {
                if (!Encryption.IsEncrypt(sound.folder) && !Encryption.IsEncrypt(sound.path) && !Encryption.IsHttpFile(sound.folder) && !Encryption.IsHttpFile(sound.path))
                {
                    var fullPath = funcGetFullPath.Invoke(sound);

                    // A path enters the set only on its first sighting, so three rows with the
                    // same path yield two ids.
                    if (duplicateFolders.Contains(fullPath))
                    {
                        if (sound.id != null) duplicateIds.Add(sound.id.Value);
                    }
                    else
                    {
                        duplicateFolders.Add(fullPath);
                    }
                    if (index % 25 == 0) progressAction?.Invoke(count, index, duplicateIds.Count);
                    index++;
                }

            }
            return duplicateIds;
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
        return new List<long>();
    }

    /// <summary>
    /// Import-scoped version of GetDuplicateFileIds. Duplicates are found only among sounds linked
    /// to importId, so a file that is also present in another import is not reported.
    /// </summary>
    public async Task<List<long>> GetDuplicateFileIdsInImport(long importId, Func<Sound, string> funcGetFullPath, Action<long, long, long> progressAction)
    {
        try
        {
            HashSet<string> duplicateFolders = new HashSet<string>();
            List<long> duplicateIds = new List<long>();
            var sql = "SELECT id,path,filename,description,length,case when bit_depth='' or bit_depth is null then 0 else bit_depth end as bit_depth,case when channels='' or channels is null then 0 else channels end as channels,date_added,case when sample_rate='' or sample_rate is null then 0 else sample_rate end as sample_rate,type,cd_title, artist, coding_history, original_date, originator_ref, originator,ifnull(timecode,0) as timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name,case when rating='' or rating is null then 3 else rating end as rating, tape, scene,case when sync_point='' or sync_point is null then 0 else sync_point end as sync_point, take, track_title, composer, designer, publisher, folder, genre,keywords,copyright,recordist,manufacturer,notes,microphone,directory, origination_time,unique_id,bpm,mood,short_id,cue_number,style,markers,ifnull(is_edited,0) as is_edited,ifnull(is_split,0) as is_split, ifnull(is_cloudpack, 0) as is_cloudpack,user1,user2,user3,user4,user5,user6,user7,user8,dummy,(select color from groups where groupname=[group]) as colorcode  FROM sound nolock Where is_split!=-2 AND id In (Select idSound From imports_sound Where idImport=" + importId.ToString() + ");";
            var sounds = await _soundService.FromSqlRaw(sql);
            var count = sounds.Count;
            var index = 0;
            foreach (var sound in sounds)
            {
                if (!Encryption.IsEncrypt(sound.folder) && !Encryption.IsEncrypt(sound.path) && !Encryption.IsHttpFile(sound.folder) && !Encryption.IsHttpFile(sound.path))
                {
                    var fullPath = funcGetFullPath.Invoke(sound);

                    if (duplicateFolders.Contains(fullPath))
                    {
                        if (sound.id != null) duplicateIds.Add(sound.id.Value);
                    }
                    else
                    {
                        duplicateFolders.Add(fullPath);
                    }
                    if (index % 25 == 0) progressAction?.Invoke(count, index, duplicateIds.Count);
                    index++;
                }
            }
            return duplicateIds;
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
        return new List<long>();
    }

    /// <summary>
    /// Clears an import's links before it is rescanned and deletes sounds that no other import
    /// still uses, all between BeginTransaction and CommitTransaction. Example with importId 3: a
    /// sound linked to imports 3 and 7 only loses its link to 3. A sound linked only to 3 loses
    /// that link, its group links and its sound row. missingIds lists further link rows, and those
    /// are deleted by id whatever sound they belong to.
    /// </summary>
    public async Task RemoveMissingSoundForRescan(Sound[] sounds, ImportSound[] missingIds, long importId)
    {
        try
        {
            
            // A null missingIds is treated as an empty array.
            if (missingIds == null)   missingIds = new List<ImportSound>().ToArray();


            BeginTransaction();
            
            List<long> IdsContainingAnotherImport = new List<long>();
            // All group-sound and import-sound links are loaded once, up front, and filtered in
            // memory for each sound. The deletes that follow do not refresh these lists.
            var  result = await _groupSoundService.GetAll();
            var importSounds = await _importSoundService.GetAll();
            foreach (var sound in sounds)
            {
                var existItem = importSounds.Where(x => x.idSound == sound.id).ToList();
                foreach (var item in existItem)
                {
                    // Only a link with a known id that points at importId is deleted. Every other
                    // link marks the sound as still used elsewhere, including a link to this
                    // import whose id is null.
                    if (item.id!=null && item.idImport != null && item.idImport.Value == importId)
                    {
                        await _importSoundService.DeleteWithoutTransaction(item.id);
                    }
                    else
                    {
                        if (sound.id != null && !IdsContainingAnotherImport.Contains(sound.id.Value))
                        {
                            IdsContainingAnotherImport.Add(sound.id.Value);
                        }
                    }
                }
            }
        
            foreach (var missing in missingIds)
            {
                await _importSoundService.DeleteWithoutTransaction(missing.id);
            }
            
            // Group links are removed only for sounds that no other import uses, so shared sounds
            // keep their group membership.
            foreach (var soundItem in sounds)
            {
                if (soundItem.id != null && IdsContainingAnotherImport.Contains(soundItem.id.Value))
                {
                    continue;
                }

                var findItems = result.Where(x => x.idSound == soundItem.id).ToList();
                foreach (var item in findItems)
                {
                    await _groupSoundService.DeleteWithoutTransaction(item.id);
                }
            }
            
            // Sound rows are deleted last, after their links, and again only for sounds that no
            // other import uses.
            foreach (var sound in sounds)
            {
                if (sound.id != null && IdsContainingAnotherImport.Contains(sound.id.Value))
                {
                    continue;
                }

                await _soundService.DeleteWithoutTransaction(sound.id);
            }
            
            CommitTransaction();
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
    }

    /// <summary>
    /// Deletes sounds and every link that points at them, with one statement per table on the
    /// shared context. The ids are joined by commas into each IN list, so ids 4, 9 and 12 give IN
    /// (4,9,12). The four statements run one after another and are not wrapped in a transaction
    /// here.
    /// </summary>
    public async Task OnRemoveSoundWithIds(List<long> ids)
    {
        try
        {
            var idList = string.Join(",", ids);
            var query = $@"DELETE FROM groups_sound WHERE idSound IN ({idList})";
            
            await _dbFactory.DbContext.Database.ExecuteSqlRawAsync(query);
            
            query = @"DELETE FROM sound WHERE id IN (" + idList + ")";
            await _dbFactory.DbContext.Database.ExecuteSqlRawAsync(query);
            query = @"DELETE FROM cloudpacks_sound WHERE idSound IN (" + idList + ")";
            await _dbFactory.DbContext.Database.ExecuteSqlRawAsync(query);
            query = @"DELETE FROM imports_sound WHERE idSound IN (" + idList + ")";
            await _dbFactory.DbContext.Database.ExecuteSqlRawAsync(query);
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
    }

    /// <summary>
    /// VACUUM rebuilds the database file. SQLite refuses it while a transaction is open on the
    /// connection, and in that case the error is only logged.
    /// </summary>
    public async Task RunVacuum()
    {
        try
        {
            var query = @"VACUUM;";
            await _dbFactory.DbContext.Database.ExecuteSqlRawAsync(query);
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
    }

    /// <summary>
    /// Removes every sound with id &gt;= maxId, together with its group, import and cloud-pack
    /// links. The ids are found by loading all sounds into memory and then written into the IN
    /// lists. Example: maxId 500 with sounds 500 to 520 present deletes those 21 rows.
    /// </summary>
    public async Task OnRemoveSoundFromMaxId(long maxId)
    {
        try
        {
            var currentSounds = await _soundService.GetAll();
            var targetItems = currentSounds.Where(x => x.id >= maxId);
            var soundIds     = string.Join(",", targetItems.Select(x => $"{x.id}"));

            var query = @"DELETE FROM sound WHERE id IN (" + soundIds + ")";
            
            await _dbFactory.DbContext.Database.ExecuteSqlRawAsync(query);
            query = @"DELETE FROM groups_sound WHERE idSound IN (" + soundIds + ")";
            await _dbFactory.DbContext.Database.ExecuteSqlRawAsync(query);
            query = @"DELETE FROM imports_sound WHERE idSound IN (" + soundIds + ")";
            await _dbFactory.DbContext.Database.ExecuteSqlRawAsync(query);
            query = @"DELETE FROM cloudpacks_sound WHERE idSound IN (" + soundIds + ")";
            await _dbFactory.DbContext.Database.ExecuteSqlRawAsync(query);
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
    }

    /// <summary>
    /// Unlike AddImport, this has no permission check. Errors are only logged.
    /// </summary>
    public async Task OnUpdateImport(Import import)
    {
        try
        {
            await _importsService.Update(import);
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
    }

    public async Task OnUpdateCloudPack(CloudPack cloudPack)
    {
        try
        {
           await _cloudPackService.Update(cloudPack);
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
    }

    /// <summary>
    /// Matches sounds by their stored path on macOS, and elsewhere by folder combined with
    /// filename. It then sets the new location in the same form inside a sound-service transaction.
    /// Path.Combine throws on a null folder, which ends the whole relink and is logged.
    /// </summary>
    public async Task OnRelinkSoundPaths(string oldPath, string newPath)
    {
        try
        {
            var allItems = await _soundService.GetAll();
            // Utils.IsMacOS() is evaluated for each item. The path comparison is exact and
            // case-sensitive.
            var sounds = allItems.ToList().Where(x => Utils.IsMacOS() ? x.path == oldPath : Path.Combine(x.folder, x.filename) == oldPath).ToList();

            if (sounds.Count() > 0)
            {
                BeginTransaction();
                foreach (var item in sounds)
                {
                    // Set path on macOS, folder and filename on other platforms
                    if (Utils.IsMacOS())
                    {
                        item.path = newPath;
                    }
                    else
                    {
                        item.folder = Path.GetDirectoryName(newPath);
                        item.filename = Path.GetFileName(newPath);
                    }
                }
                CommitTransaction();
            }
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
    }

    /// <summary>
    /// Needs Sound_Update. All updates run inside one sound-service transaction. If any Update
    /// throws, the error is logged and CommitTransaction is not reached.
    /// </summary>
    public async Task OnUpdateSounds(List<Sound>? sounds)
    {
        if (!UserSessionManager.Instance.CanPerformOperation(OperationType.Sound_Update))
        {
            var message = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.Sound_Update);
            Helper.Utils.LogWrite(LogEventType.Warn, $"Permission Denied: {message}");
            return;
        }

        try
        {
            await _soundService.BeginTransaction();
            foreach (var sound in sounds)
            {
                await _soundService.Update(sound);
            }
            await _soundService.CommitTransaction();
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
    }

    /// <summary>
    /// Single-row form of OnUpdateSounds, with the same permission check and no explicit
    /// transaction.
    /// </summary>
    public async Task OnUpdateSound(Sound? sound)
    {
        if (!UserSessionManager.Instance.CanPerformOperation(OperationType.Sound_Update))
        {
            var message = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.Sound_Update);
            Helper.Utils.LogWrite(LogEventType.Warn, $"Permission Denied: {message}");
            return;
        }

        try
        {
            await _soundService.Update(sound);
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
    }

    public async Task<IList<Sound>> OnGetAllRecords()
    {
        try
        {
            return await _soundService.GetAll();
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
        return new List<Sound>();
    }

    /// <summary>
    /// Collects the distinct non-empty values of one field across all sounds, read through
    /// Sound.GetValue by field name and cast to string. The set is ordinal and case-sensitive, so
    /// "Rain" and "rain" are both kept. A failure partway through is logged, and the values
    /// gathered so far are returned.
    /// </summary>
    public async Task<HashSet<string>> OnGetFieldValues(string fieldName)
    {
        var results = new HashSet<string>();
        try
        {
            var search = await _soundService.GetAll();
            foreach (var result in search)
            {
                if (result != null)
                {
                    var field = (string)result.GetValue(fieldName);
                    if (!string.IsNullOrEmpty(field) && !results.Contains(field))
                    {
                        results.Add(field);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
        return results;
    }

    /// <summary>
    /// Rewrites the leading from prefix of path and folder for the given in-memory sounds, between
    /// BeginTransaction and CommitTransaction on the sound service. The inner guard stops a second
    /// rewrite when to extends from. With from "/Vol/A" and to "/Vol/A/B", "/Vol/A/x.wav" becomes
    /// "/Vol/A/B/x.wav", but "/Vol/A/B/y.wav" already starts with to and is left alone.
    /// </summary>
    public async Task<bool> OnRemappingSoundRecords(IList<Sound> allItems, string from, string to)
    {
        try
        {
            await _soundService.BeginTransaction();
            foreach (var sound in allItems)
            {
                if ((sound.path != null) && sound.path.StartsWith(from))
                {
                    // When from starts with to, as with from "/Vol/A/B" and to "/Vol/A", the first
                    // condition is true and the rewrite always happens.
                    if (from.StartsWith(to) || !sound.path.StartsWith(to))
                    {
                        // Substring(from.Length) keeps everything after the prefix, including the
                        // separator. So from "/Vol/A" and to "/Disk" turn "/Vol/A/x.wav" into
                        // "/Disk/x.wav".
                        sound.path = to + sound.path.Substring(from.Length);
                    }
                }
                if ((sound.folder != null) && sound.folder.StartsWith(from))
                {
                    if (from.StartsWith(to) || !sound.folder.StartsWith(to))
                    {
                        sound.folder = to + sound.folder.Substring(from.Length);
                    }
                }
            }
            await _soundService.CommitTransaction();
            return true;
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
        return false;
    }

    /// <summary>
    /// Remaps every sound, then every import's $$$-separated folder list, from one prefix to
    /// another. Sound rows get the same guard and rewrite as in OnRemappingSoundRecords. The return
    /// value reports only whether some import's FolderPath changed, so a call that rewrites sounds
    /// but no import folders returns false.
    /// </summary>
    public async Task<bool> OnRemapping(string from, string to)
    {
        bool changedImport = false;
        try
        {
            var allItems = await _soundService.GetAll();
            await _soundService.BeginTransaction();
            foreach (var sound in allItems)
            {
                if ((sound.path != null) && sound.path.StartsWith(from))
                {
                    // Same guard as in OnRemappingSoundRecords. StartsWith(string) with no
                    // comparison argument is culture-sensitive, and only the leading from is
                    // rewritten.
                    if (from.StartsWith(to) || !sound.path.StartsWith(to))
                    {
                        sound.path = to + sound.path.Substring(from.Length);
                    }
                }
                if ((sound.folder != null) && sound.folder.StartsWith(from))
                {
                    if (from.StartsWith(to) || !sound.folder.StartsWith(to))
                    {
                        sound.folder = to + sound.folder.Substring(from.Length);
                    }
                }
            }
            await _soundService.CommitTransaction();

            var imports = await _importsService.GetAll();
            foreach (var import in imports)
            {
                if ((import.FolderPath != null) && import.FolderPath.Length > 0)
                {
                    // Entries are split on $$$, empty entries are dropped and duplicates removed.
                    // Example: "A$$$$$$A$$$B" gives A and B, so a saved list can come back shorter
                    // even when only one entry was remapped.
                    string[] folderPaths = import.FolderPath.Split("$$$", StringSplitOptions.RemoveEmptyEntries).Distinct().ToArray();
                    List<string> newPaths = new List<string>();
                    bool bfound = false;
                    foreach (string item in folderPaths)
                    {
                        // The guard is checked before the prefix test here, but gives the same
                        // result as in the sound loop. An entry is rewritten only if it starts
                        // with from, and either from starts with to or the entry does not already
                        // start with to.
                        if (from.StartsWith(to) || !item.StartsWith(to))
                        {
                            if (item.StartsWith(from))
                            {
                                string newItem = to + item.Substring(from.Length);
                                newPaths.Add(newItem);
                                bfound = true;
                                continue;
                            }
                        }
                        newPaths.Add(item);
                    }
                    // Imports are updated one at a time, outside the sound transaction, and only
                    // when at least one of their entries changed.
                    if (bfound)
                    {
                        var sNewPath = string.Join("$$$", newPaths.ToArray());
                        import.FolderPath = sNewPath;
                        await _importsService.Update(import);
                        changedImport = true;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
        return changedImport;
    }

    /// <summary>
    /// Finds the first cloud-pack link for the sound, loads that pack and returns its SKU. No link,
    /// no pack, a null SKU or an error all give an empty string.
    /// </summary>
    public async Task<string> OnGetSKUFromId(long id)
    {
        try
        {
            var cloudpackSounds = await _cloudPackSoundService.GetAll();
            var cpSound = cloudpackSounds.Where(x => x.idSound == id).FirstOrDefault();
            if (cpSound != null)
            {
                var cloudPack = await _cloudPackService.GetOne(cpSound.idCloudPack);
                if (cloudPack!=null)
                {
                    if (cloudPack.SKU != null)
                    {
                        return cloudPack.SKU;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
        return "";
    }

    /// <summary>
    /// Returns the track title. It returns an empty string when the sound is missing, has no title,
    /// or the lookup fails.
    /// </summary>
    public async Task<string> OnGetTrackTitleFromId(long id)
    {
        try
        {
            var results   = await _soundService.GetOne(id);
            if (results != null)
            {
                if (results.track_title != null)
                {
                    return results.track_title;
                }
            }
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
        return "";
    }

    /// <summary>
    /// Deletes the pack row through the service, then saves the shared context and clears its
    /// tracker. This method issues no delete of its own for the pack's sound rows or links.
    /// </summary>
    public async Task<bool> RemoveCPDBFromCurrentDB(long idCloudPack)
    {
        try
        {
            await _cloudPackService.Delete(idCloudPack);
            await _dbFactory.DbContext.SaveChangesAsync();
            _dbFactory.DbContext.ChangeTracker.Clear();
            return true;
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Loads every sound and takes the largest id. Max over long? skips nulls, and an empty table
    /// or an all-null result gives 0. Callers treat the result as a high-water mark and rely on
    /// rows inserted afterwards getting larger ids.
    /// </summary>
    public async Task<long> GetSoundMaxId()
    {
        try
        {
            long? maxId = 0;
            var soundList = await _soundService.GetAll();
            if (soundList.Count > 0)
            {
                maxId = soundList.Max(x => x.id);
            }
            return maxId!=null ? maxId.Value : 0;
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
        return 0;
    }

    /// <summary>
    /// Returns 1 when the service add completes and 0 when it throws. The caller manages any
    /// surrounding transaction.
    /// </summary>
    public async Task<int> AddSound(Sound sound)
    {
        try
        {
            await _soundService.AddWithoutTransaction(sound);
            return 1;
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
        return 0;
    }

    /// <summary>
    /// Synchronous wrappers over the sound service's transaction calls, used as a pair by the bulk
    /// methods in this class. Failures are only logged, so callers cannot tell whether a
    /// transaction actually started.
    /// </summary>
    public void BeginTransaction()
    {
        try
        {
            _soundService.BeginTransaction().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
    }

    public void CommitTransaction()
    {
        try
        {
            _soundService.CommitTransaction().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            // Commit failures go only to the deep log, including the inner exception's message
            // when there is one.
            Helper.Utils.DeepLogWrite($"CommitTransaction error: {ex.Message}");
            if (ex.InnerException != null) 
                Helper.Utils.DeepLogWrite($"CommitTransaction inner: {ex.InnerException.Message}");
        }
    }

    /// <summary>
    /// Returns the shared context's connection cast to SqliteConnection. The cast throws if the
    /// context uses another provider. The connection stays owned by the context.
    /// </summary>
    public SqliteConnection GetSqliteConnection()
    {
        return (SqliteConnection)_dbFactory.DbContext.Database.GetDbConnection();
    }
 
    public bool IsReady()
    {
        var conn = _dbFactory.DbContext.Database.GetDbConnection();
        conn.Open();

        using var query = conn.CreateCommand();
        query.CommandText = "pragma sync_status";
        string? res = (string?)query.ExecuteScalar();
        if (res == null)  return false;
        
        return res.Contains(@"""db_is_ready"": true");
    }
    
         //------------------------------------------------
    // db related operation 
    //-----------------------------------------------
    public Task<long> CopyCollectionDataToNewDB(string dbPath, HashSet<string> files)
    {
        // Copies the sound rows that match files from the current database into the sound table of
        // the database file at dbPath, which is attached as COLDB while this runs. Copied rows get
        // is_cloudpack 0 and is_split -1. Returns the number of rows inserted, or 0 if attaching
        // or inserting fails, in which case the catch detaches COLDB.
        long   affectedCnt = 0;
        var    conn        = _dbFactory.DbContext.Database.GetDbConnection();
        // Single quotes in the path are doubled so the file name survives inside the SQL string
        // literal. For example, it's.db becomes 'it''s.db'.
        string query       = "ATTACH DATABASE '" + dbPath?.Replace("'", "''") + "' AS COLDB;";
        try
        {
            using (var command = conn.CreateCommand())
            {
                command.CommandText = query;
                _dbFactory.DbContext.Database.OpenConnection();
                command.ExecuteNonQuery();
            }

            using (var command = conn.CreateCommand())
            {
                query = add_collectiondata_sql;
                // On macOS rows are matched by the full path column. On other platforms they are
                // matched by the folder and filename pair of each file path.
                if (Utils.IsMacOS())
                {
                    // On macOS this builds path IN('a','b') from the file list, with quotes
                    // doubled. An empty set gives IN(''), which matches only an empty path.
                    query += " path IN('" + string.Join("','", files.Select(x => x?.Replace("'", "''"))) + "');";
                }
                else
                {
                    // The leading (NULL, NULL) row keeps the VALUES list valid when files is
                    // empty, and it never matches because a comparison with NULL is not true.
                    // Example: "C:\SFX\rain.wav" adds ('C:\SFX','rain.wav').
                    query += " (folder, filename) IN (VALUES (NULL, NULL)" + string.Concat(files.Select(x => ",('" + Path.GetDirectoryName(x)?.Replace("'", "''") + "','" + Path.GetFileName(x)?.Replace("'", "''") + "')")) + ");";
                }
                command.CommandText = query;
                _dbFactory.DbContext.Database.OpenConnection();
                // affectedCnt is set before the detach. So if the detach fails, the catch tries to
                // detach again and the copied count is still returned.
                affectedCnt = command.ExecuteNonQuery();
            }

            using (var command = conn.CreateCommand())
            {
                command.CommandText = "DETACH DATABASE COLDB;";
                _dbFactory.DbContext.Database.OpenConnection();
                command.ExecuteNonQuery();
            }
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
            DetachDatabase("COLDB");
        }

        return Task.FromResult(affectedCnt);
    }

    /// <summary>
    /// Merges a downloaded cloud-pack database into the current one and returns the new pack id, or
    /// 0. The steps run in this order: an optional path rewrite of the pack file, a duplicate check
    /// by display name, ATTACH as CPDB, read the current maximum sound id, copy rows, DETACH,
    /// insert the CloudPack row, then link every sound above the old maximum to it. If the pack row
    /// cannot be added, the copied sounds are deleted again.
    /// </summary>
    public async Task<long> AddCPDBToCurrentDB(string cpDBPath, string serverName, string dispName, string sku, string downloadPath, string companyName, string purchasedDate, string desc, string team, string userId)
    {
        try
        {
            // For SKUs that do not contain the marker tested here, compared in lower case,
            // DBUtils.UpdateCPPath runs on the pack file before anything is attached.
            if (!sku.ToLower().Contains("bbc-000"))
            {
                DBUtils.UpdateCPPath(cpDBPath, serverName, "bh-000", sku);
            }
            var cpItems = await _cloudPackService.GetAll();
            // A pack whose CPName already equals dispName ends the import early: its existing id
            // is returned and no rows are copied. The comparison is exact and case-sensitive.
            var cpItem  = cpItems.Where(x => x.CPName==dispName).FirstOrDefault();
            if (cpItem!=null)
            {
                return cpItem.idCloudPack != null ? cpItem.idCloudPack.Value : 0;
            }
             var conn = _dbFactory.DbContext.Database.GetDbConnection();  
             string query = "Attach Database '" + cpDBPath?.Replace("'", "''") + "' As CPDB;";
             // An attach failure is only logged. The copy below then fails against the missing
             // CPDB, copied stays false, and the method returns 0.
             try
             {
                 using (var command = conn.CreateCommand())
                 {
                     command.CommandText = query;
                     _dbFactory.DbContext.Database.OpenConnection();
                     command.ExecuteNonQuery();

                 }
             }
             catch (Exception ex)
             {
                 Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
             }
             bool copied = false;
             long? maxId = 0;
             query       = "SELECT max(id) FROM sound";
             try
             {
                 using var command = conn.CreateCommand();
                 command.CommandText = query;
                 _dbFactory.DbContext.Database.OpenConnection();
                 // On an empty sound table MAX returns NULL, which comes back as DBNull and is
                 // read as 0, so the later link step takes every row.
                 maxId = (command.ExecuteScalar() as long?) ?? 0;
             }
             catch
             {
                 // If the maximum id cannot be read, nothing has been copied yet, so only the
                 // attach is undone.
                 DetachDatabase("CPDB");
                 return 0;
             }

             try
             {
                 using (var command = conn.CreateCommand())
                 {
                     // SKUs ending in -000 use add_freecpdata_sql, which marks copied rows with
                     // is_cloudpack 3. All others use add_cpdata_sql, which sets is_cloudpack 1.
                     if (sku.EndsWith("-000"))
                     {
                         command.CommandText = add_freecpdata_sql;
                     }
                     else
                     {
                         command.CommandText = add_cpdata_sql;
                     }
                     _dbFactory.DbContext.Database.OpenConnection();
                     command.ExecuteNonQuery();
                     // copied is set only after the INSERT has run. Any copy error is swallowed
                     // here and becomes the 0 return below, after the detach.
                     copied = true;
                 }
             }
             catch
             {
                 
             }

             
             // The detach is attempted whether or not the copy worked, and its errors are ignored.
             query = "Detach Database CPDB;";
             try
             {
                 using (var command = conn.CreateCommand())
                 {
                     command.CommandText = query;
                     _dbFactory.DbContext.Database.OpenConnection();
                     command.ExecuteNonQuery();
                 }
             }
             catch
             {
             }
             
             if (!copied)
             {
                 Helper.Utils.LogWrite(LogEventType.Error, $"AddCPDBToCurrentDB: copying sounds for {dispName} did not complete");
                 return 0;
             }
             // DateAdded is today's short date in the current culture, except for SKUs containing
             // -000, which take purchasedDate. This test uses Contains while the SQL choice above
             // used EndsWith, so a SKU like "ab-000x" is copied as a paid pack but dated by
             // purchasedDate.
             var dt = DateTime.Now.ToShortDateString();
             if (sku.Contains("-000")) dt = purchasedDate;
             // Convert.ToInt32 turns a null userId into 0 and throws FormatException on
             // non-numeric text. That exception lands in the outer catch, which returns 0.
             cpItem = new CloudPack()
             {
                 DateAdded = dt,
                 PurchasedDate = purchasedDate,
                 CPName        = dispName,
                 CompanyName   = companyName,
                 DownloadPath  = downloadPath,
                 idGroup       = 0,
                 isDimmed      = 0,
                 SKU           = sku,
                 Desc          = desc,
                 Team          = team,
                 UserId        = Convert.ToInt32(userId),
             };
             
             try
             {
                 await _cloudPackService.Add(cpItem);
             }
             catch
             {
                 // Undoes the copy by deleting every sound above the high-water mark. EF's {0}
                 // placeholder passes maxId as a parameter. The exception is then rethrown to the
                 // outer handler.
                 await _dbFactory.DbContext.Database.ExecuteSqlRawAsync("DELETE FROM sound WHERE id > {0}", maxId);
                 throw;
             }

             if (cpItem.idCloudPack != null)
             {
                 try
                 {
                     // Links the copied rows by id range rather than by content: every sound id
                     // above maxId goes to the new pack id. A failure here is swallowed, leaving
                     // the pack row without links.
                     query =
                         $"INSERT INTO cloudpacks_sound(idCloudPack,idSound) SELECT {cpItem.idCloudPack.Value}, id FROM sound WHERE id > {maxId}";
                     using (var command = conn.CreateCommand())
                     {
                         command.CommandText = query;
                         _dbFactory.DbContext.Database.OpenConnection();
                         command.ExecuteNonQuery();
                     }
                 }
                 catch (Exception ex)
                 {
                 }
             }
             // Flushes whatever the shared context is tracking. The raw statements above are
             // already applied.
             _dbFactory.DbContext.SaveChanges();
             if (cpItem.idCloudPack != null)
             {
                 return cpItem.idCloudPack.Value;
             }
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
        return 0;
    }
    
       //groups_sound table --------------------------------

    public async Task<IList<GroupSound>> ReadGroupSound(long? idGroup)
    {
        // Filters all group links in memory. Lifted equality on long? means a null idGroup returns
        // the links whose idGroup is also null.
        try
        {
            var results   = await _groupSoundService.GetAll();
            var groupSound = results.Where(x => x.idGroup == idGroup).ToList();
            return groupSound;
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
        return new List<GroupSound>();
    }

    /// <summary>
    /// Returns every group link for one sound, filtered in memory after loading all links.
    /// </summary>
    public async Task<IList<GroupSound>> GetGroupsForSound(long soundId)
    {
        try
        {
            var groupSoundList = await _groupSoundService.GetAll();
            var result = groupSoundList.Where(x => x.idSound == soundId).ToList();
            return result;
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
        return new List<GroupSound>();
    }

    /// <summary>
    /// Both ids must have values: .Value on a null throws InvalidOperationException, which is
    /// logged and returns false. No transaction is opened here. AddFilesToGroup shows the
    /// surrounding begin and commit pair.
    /// </summary>
    public async Task<bool> AddFilesToGroupWithoutTransaction(long? idGroup, long? idSound)
    {
        try
        {
            var groupSound = new GroupSound()
            {
                idGroup = idGroup.Value,
                idSound = idSound.Value
            };
            await _groupSoundService.AddWithoutTransaction(groupSound);
            return true;
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
        return false;
    }

    /// <summary>
    /// Adds one link per sound id inside a single group-sound transaction. A null idGroup or a null
    /// element throws before CommitTransaction is reached, and the error is logged and false
    /// returned. Duplicate ids in idSounds are not filtered here.
    /// </summary>
    public async Task<bool> AddFilesToGroup(long? idGroup, long?[] idSounds)
    {
        try
        {
            await _groupSoundService.BeginTransaction();
            foreach (var idSound in idSounds)
            {
                var groupSound = new GroupSound()
                {
                    idGroup = idGroup.Value,
                    idSound = idSound.Value
                };
                await _groupSoundService.AddWithoutTransaction(groupSound);
            }
            await _groupSoundService.CommitTransaction();
            return true;
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
        return false;
    }

    /// <summary>
    /// True when at least one link matches both ids. A null id matches only links whose field is
    /// also null.
    /// </summary>
    public async Task<bool> ContainsFileToGroup(long? idGroup, long? idSound)
    {
        try
        {
            var groupSoundList = await _groupSoundService.GetAll();
            var result = groupSoundList.Where(x => x.idGroup == idGroup && x.idSound == idSound).ToList();
            if (result.Count > 0)
            {
                return true;
            }
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
        return false;
    }

    /// <summary>
    /// Deletes only the first matching link. If the pair was linked more than once, the other rows
    /// remain. This uses the service's Delete, while the variant below calls
    /// DeleteWithoutTransaction.
    /// </summary>
    public async Task<bool> RemoveFileToGroup(long? idGroup, long? idSound)
    {
        try
        {
            var groupSoundList = await _groupSoundService.GetAll();
            var result = groupSoundList.Where(x => x.idGroup == idGroup && x.idSound == idSound).ToList();
            if (result.Count > 0)
            {
                await _groupSoundService.Delete(result[0].id);
                return true;
            }
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
        return false;
    }

    /// <summary>
    /// Same lookup as RemoveFileToGroup, but the delete opens no transaction of its own. It fits
    /// inside a transaction the caller has opened on the group-sound service.
    /// </summary>
    public async Task<bool> RemoveFileToGroupWithoutTransaction(long? idGroup, long? idSound)
    {
        try
        {
            var groupSoundList = await _groupSoundService.GetAll();
            var result = groupSoundList.Where(x => x.idGroup == idGroup && x.idSound == idSound).ToList();
            if (result.Count > 0)
            {
                await _groupSoundService.DeleteWithoutTransaction(result[0].id);
                return true;
            }
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
        return false;
    }
    
    /// <summary>
    /// Moves every link from importId to targetImportId inside one import-sound transaction. It
    /// then appends the source's FolderPath to the target's with $$$, saves the target and deletes
    /// the source import. string.Join treats a null element as empty, so target "A" with a null
    /// source gives "A$$$". The links are committed before the imports are touched, so a missing
    /// import only shows up as an exception at the FolderPath step.
    /// </summary>
    public async Task CombineImport(long importId, long targetImportId)
    {
        try
        {
            var imports = await _importsService.GetAll();
            var import  = imports.Where(x => x.idImport==importId).FirstOrDefault();
            imports = await _importsService.GetAll();
            var targetImport = imports.Where(x => x.idImport == targetImportId).FirstOrDefault();
            var fromImportSounds = await _importSoundService.GetImportAll(importId);
            await _importSoundService.BeginTransaction();
            foreach (var item in fromImportSounds)
            {
                item.idImport = targetImportId;
                await _importSoundService.UpdateWithoutTransaction(item);
            }
            await _importSoundService.CommitTransaction();

            targetImport.FolderPath = string.Join("$$$", new string[] { targetImport.FolderPath, import.FolderPath });
            
            await _importsService.Update(targetImport);
            await _importsService.Delete(importId); 
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
    }

    /// <summary>
    /// Detaches the schema named by dbPath, or FROMDB when called with no argument. Callers pass a
    /// schema alias such as COLDB or CPDB here, not a file path. Errors are only logged.
    /// </summary>
    private void DetachDatabase(string dbPath = "")
    {
        try
        {
            var conn = _dbFactory.DbContext.Database.GetDbConnection();
            _dbFactory.DbContext.Database.OpenConnection();
            using (var command = conn.CreateCommand())
            {
                command.CommandText = "DETACH Database FROMDB;";
                if (dbPath != "") command.CommandText = "DETACH Database '" + dbPath + "'";
                _dbFactory.DbContext.Database.OpenConnection();
                command.ExecuteNonQuery();
            }
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
    }

    private (bool, bool) IsOldDB()
    {
        var isCloudPackExists = false;
        var isSplitExists     = false;

         var conn = _dbFactory.DbContext.Database.GetDbConnection();
        _dbFactory.DbContext.Database.OpenConnection();
        try
        {
            using (var command = conn.CreateCommand())
            {
                command.CommandText = "PRAGMA FROMDB.table_info(sound)";
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var columnName = reader.GetString(1);
                        if (columnName == "is_cloudpack")
                        {
                            isCloudPackExists = true;
                        }

                        if (columnName == "is_split")
                        {
                            isSplitExists = true;
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
        return (isCloudPackExists, isSplitExists);
    }

    /// <summary>
    /// Copies all sounds from another database file into the current one and wraps them in a new
    /// import. Returns the new import id and the first new sound id on success, and (0, 0)
    /// otherwise. The steps run in this order: attach as FROMDB, confirm it has a sound table, read
    /// the current maximum sound id, copy rows, add the import, link ids from that maximum + 1,
    /// detach.
    /// </summary>
    public async Task<(long, long)> CreateImportFromDB(string dbPath, string importName)
    {
        try
        {
            var conn = _dbFactory.DbContext.Database.GetDbConnection();
            _dbFactory.DbContext.Database.OpenConnection();
            try
            {
                using (var command = conn.CreateCommand())
                {
                    // If ATTACH fails there is nothing to detach, so the method returns (0, 0) at
                    // once.
                    command.CommandText = "Attach Database '" + dbPath?.Replace("'", "''") + "' As FROMDB;";
                    command.ExecuteNonQuery();
                }
            } catch { return (0,0);  }
            try
            {
                using (var command = conn.CreateCommand())
                {
                    // Yields 'ok' when FROMDB has a table named sound and 'ko' otherwise. A file
                    // without that table is detached and rejected.
                    command.CommandText = "select case when (select exists(SELECT name FROM FROMDB.sqlite_master WHERE type='table' and name='sound'))=1 then 'ok' else 'ko' end";
                    var rslt = (string)command.ExecuteScalar();
                    if (rslt == "ko")
                    {
                        DetachDatabase();
                        return (0,0);
                    }
                }
            } catch { DetachDatabase(); return (0,0);  }
            long lastSoundId = 0;
            try
            {
                lastSoundId = await GetSoundMaxId();
            } catch { DetachDatabase();   return (0, 0); }


            (bool isCloudPackExists, bool isSplitExists) = IsOldDB();
            // Columns that older files lack are filled with constants: 0 for is_cloudpack and -1
            // for is_split. Example: a source without is_split has its rows copied with is_split
            // -1. Columns outside this list, such as the user fields, are not copied.
            var sSql = "insert into sound (path, filename, description, length, bit_depth, channels, date_added, sample_rate, type, cd_title, artist, coding_history, original_date, originator_ref, originator, timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name, rating,\ttape, scene, sync_point, take, track_title, composer, designer, publisher, folder, genre, keywords, copyright, recordist, manufacturer, notes, microphone, directory, is_cloudpack, is_split) select path, filename, description, length, bit_depth, channels, date_added, sample_rate, type, cd_title, artist, coding_history, original_date, originator_ref, originator, timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name, rating, tape, scene, sync_point, take, track_title, composer, designer, publisher, folder, genre, keywords, copyright, recordist, manufacturer, notes, microphone, directory, "
                       + (isCloudPackExists ? "is_cloudpack, " : "0, ")
                       + (isSplitExists ? "is_split" : "-1")
                       + " from FROMDB.sound";

            try
            {
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = sSql;
                    if (command.ExecuteNonQuery() > 0)
                    {
                        // In a .NET custom format string, each / is replaced by the current
                        // culture's date separator, so the stored text is not always
                        // slash-separated.
                        string sTime = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                        var newImport = new Import
                        {
                            ImportName = importName, FolderPath = "", DateAdded = sTime, DateScanned = sTime
                        };

                        var lastImportId = await AddImport(newImport);

                        // AddImport returns 0 on permission denial or failure. In that case no
                        // links are written, the copied rows are deleted again and the method
                        // ends with (0, 0).
                        if (lastImportId > 0)
                        {
                            var sDb = lastImportId.ToString();
                            // Example: with lastSoundId 1200 the copied rows have ids from 1201
                            // upward. They are linked to the new import, and (importId, 1201) is
                            // returned.
                            await AddImportSoundId(sDb, (lastSoundId + 1).ToString());
                            DetachDatabase();
                            return (lastImportId, lastSoundId + 1);
                        }
                        await _dbFactory.DbContext.Database.ExecuteSqlRawAsync("DELETE FROM sound WHERE id > {0}", lastSoundId);
                    }
                }
            } catch {  }
   

            // Reached when the copy inserted no rows or threw. The database is detached and (0, 0)
            // returned.
            DetachDatabase();

        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
        return (0, 0);     
    }
    
    /// <summary>
    /// Calls Reload on each of the eight services in this order. The first exception stops the rest
    /// and is logged.
    /// </summary>
    public void Reload()
    {
        try
        {
            _soundService.Reload();
            _importsService.Reload();
            _importSoundService.Reload();
            _groupsService.Reload();
            _groupSoundService.Reload();
            _cloudPackService.Reload();
            _cloudPackSoundService.Reload();
            _ftsSoundService.Reload();
        }
        catch (Exception ex)
        {
            Helper.Utils.LogWrite(LogEventType.Error, ex.Message);
        }
    }  

    /// <summary>
    /// Rebuilds the v_sound table and its triggers on a separate connection on a thread-pool
    /// thread. It returns true only when all six statements ran. Pooling is off so the file handle
    /// is released when the connection is disposed, and ReadWrite mode makes opening fail, rather
    /// than create a file, when dbPath does not exist. If a later statement fails, the earlier ones
    /// stay applied and the exception becomes false.
    /// </summary>
    public Task<bool> RebuildIndex(string dbPath)
    {
        return Task.Run(() =>
                        {
                            var connectionString = new SqliteConnectionStringBuilder
                                                   {
                                                       DataSource = dbPath,
                                                       Pooling    = false,
                                                       Mode       = SqliteOpenMode.ReadWrite
                                                   }.ToString();
                            try
                            {
                                using (var con = new SqliteConnection(connectionString))
                                {
                                    con.Open();

                                    // The table is dropped first so the create statement starts
                                    // from nothing. The insert query then fills it before the
                                    // three triggers are added.
                                    using (var query = new SqliteCommand("DROP TABLE IF EXISTS v_sound"))
                                    {
                                        query.Connection = con;
                                        query.ExecuteNonQuery();
                                    }

                                    using (var query = new SqliteCommand(DBUtils.create_v_sound_query))
                                    {
                                        query.Connection = con;
                                        query.ExecuteNonQuery();
                                    }

                                    using (var query = new SqliteCommand(DBUtils.insert_vsound_query))
                                    {
                                        query.Connection = con;
                                        query.ExecuteNonQuery();
                                    }

                                    using (var query = new SqliteCommand(DBUtils.trigger_insert))
                                    {
                                        query.Connection = con;
                                        query.ExecuteNonQuery();
                                    }

                                    using (var query = new SqliteCommand(DBUtils.trigger_update))
                                    {
                                        query.Connection = con;
                                        query.ExecuteNonQuery();
                                    }

                                    using (var query = new SqliteCommand(DBUtils.trigger_delete))
                                    {
                                        query.Connection = con;
                                        query.ExecuteNonQuery();
                                    }

                                    con.Close();

                                    return true;
                                }
                            }
                            catch (Exception)
                            {
                            }

                            return false;
                        });
    }

    /// <summary>
    /// Copies every row of the attached CPDB.sound into sound, with is_cloudpack fixed at 1 and
    /// is_split at -1. The \t in the column list is only whitespace.
    /// </summary>
    public static readonly string add_cpdata_sql = "insert into sound (path, filename, description, length, bit_depth, channels, date_added, sample_rate, type, cd_title, artist, coding_history, original_date, originator_ref, originator, timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name, rating,\ttape, scene, sync_point, take, track_title, composer, designer, publisher, folder, genre, keywords, copyright, recordist, manufacturer, notes, microphone, directory, is_cloudpack, is_split) select path, filename, description, length, bit_depth, channels, date_added, sample_rate, type, cd_title, artist, coding_history, original_date, originator_ref, originator, timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name, rating, tape, scene, sync_point, take, track_title, composer, designer, publisher, folder, genre, keywords, copyright, recordist, manufacturer, notes, microphone, directory, 1, -1 from CPDB.sound;";
    /// <summary>
    /// Same copy as add_cpdata_sql, except is_cloudpack is fixed at 3. AddCPDBToCurrentDB picks it
    /// for SKUs ending in -000.
    /// </summary>
    public static readonly string add_freecpdata_sql = "insert into sound (path, filename, description, length, bit_depth, channels, date_added, sample_rate, type, cd_title, artist, coding_history, original_date, originator_ref, originator, timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name, rating,\ttape, scene, sync_point, take, track_title, composer, designer, publisher, folder, genre, keywords, copyright, recordist, manufacturer, notes, microphone, directory, is_cloudpack, is_split) select path, filename, description, length, bit_depth, channels, date_added, sample_rate, type, cd_title, artist, coding_history, original_date, originator_ref, originator, timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name, rating, tape, scene, sync_point, take, track_title, composer, designer, publisher, folder, genre, keywords, copyright, recordist, manufacturer, notes, microphone, directory, 3, -1 from CPDB.sound;";
    /// <summary>
    /// Copies from the main sound table into the attached COLDB.sound with is_cloudpack 0 and
    /// is_split -1. It ends with where, so CopyCollectionDataToNewDB can append the path filter or
    /// the (folder, filename) filter.
    /// </summary>
    public static readonly string add_collectiondata_sql = "insert into COLDB.sound(path, filename, description, length, bit_depth, channels, date_added, sample_rate, type, cd_title, artist, coding_history, original_date, originator_ref, originator, timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name, rating,\ttape, scene, sync_point, take, track_title, composer, designer, publisher, folder, genre, keywords, copyright, recordist, manufacturer, notes, microphone, directory, is_cloudpack, is_split) select path, filename, description, length, bit_depth, channels, date_added, sample_rate, type, cd_title, artist, coding_history, original_date, originator_ref, originator, timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name, rating, tape, scene, sync_point, take, track_title, composer, designer, publisher, folder, genre, keywords, copyright, recordist, manufacturer, notes, microphone, directory, 0, -1 from sound where ";
}
