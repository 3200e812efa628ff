/*
 * Exposes a SQLite database of sound records, imports, groups and cloud packs through IDBProvider,
 * backed by a set of entity services and the one EF Core DbContext held by _dbFactory. Most read
 * methods pass the call to a service and, on any exception, log the message and return an empty
 * list, null, zero or false, so callers get a fallback value instead of an exception. Writes go
 * through service calls, often wrapped in a service's BeginTransaction/CommitTransaction pair, or
 * through raw SQL run on the context's connection. Bulk copies attach a second SQLite file under
 * an alias (CPDB, COLDB or FROMDB), run INSERT…SELECT and detach it. They use the highest sound id
 * taken before the copy to find the new rows and link them. Several editing methods first ask
 * UserSessionManager for permission and, when it is denied, log a warning and return without
 * writing.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using elvezo.Database;
using elvezo.Database.Domain.Entities;
using elvezo.Database.Domain.Interfaces.Services;
using elvezo.Database.Infrastructure;
using elvezo.Database.Services;
using elvezo.Helper;
using elvezo.Model;
using System.IO;
using elvezo.Model.Services;
using elvezo.Model.Enums;
using Microsoft.Data.Sqlite;

namespace elvezo.Database
{
    /// <summary>
    /// Raw SQL, ATTACH/DETACH and SaveChanges here all go through _dbFactory.DbContext. SQLite
    /// attach aliases belong to one connection, so each attach, insert and detach sequence must
    /// stay on that same connection and must not close it in between.
    /// </summary>
    public class DBProvider : IDBProvider
    {
        /// <summary>
        /// The eight services are used only through their interfaces. The members called here are
        /// GetAll, GetOne, Add, Update, Delete, the WithoutTransaction variants,
        /// BeginTransaction/CommitTransaction, FromSqlRaw/Get/GetEx, ExecuteNoneQuery and Reload.
        /// </summary>
        readonly ISoundService _soundService;
        readonly IFTSSoundService _ftsSoundService;
        readonly IImportsService _importsService;
        readonly IImportSoundService _importSoundService;
        readonly IGroupsService _groupsService;
        readonly IGroupSoundService _groupSoundService;
        readonly ICloudPackService _cloudPackService;
        readonly ICloudPackSoundService _cloudPackSoundService;

        /// <summary>
        /// Shared context owner. Besides the services, this class uses its DbContext directly for
        /// raw statements, scalar queries, SaveChanges and ChangeTracker.Clear after deletes.
        /// </summary>
        private readonly DbFactory _dbFactory;
        public DbFactory DBFactory { get { return _dbFactory; } }

        /// <summary>
        /// The parameter order (cloud pack services before group services) differs from the field
        /// order, so callers that pass arguments by position must follow this signature.
        /// </summary>
        public DBProvider(
            ISoundService soundService, IFTSSoundService ftsSoundService,
            IImportsService importsService, IImportSoundService importSoundService,
            ICloudPackService cloudPacksService, ICloudPackSoundService cloudPackSoundService,
            IGroupsService groupsService, IGroupSoundService groupSoundService,
            DbFactory dbFactory)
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
        /// Normalises every import row at startup. On macOS the useDriveId flag is cleared, and
        /// folder lists stored as a single entry are run through Utils.SplitPaths, de-duplicated
        /// and written back joined by the "$$$" separator. The connectionString argument is not
        /// read here.
        /// </summary>
        public void Open(string connectionString)
        {
            try
            {
                // The service call is awaited through .Result, so Open blocks the calling thread
                // until all imports are loaded. An exception arrives wrapped in an
                // AggregateException and is caught by the outer handler.
                var allImports = _importsService.GetAll().Result;
                foreach (var import in allImports)
                {
                    Boolean changed = false;
                    // A value of 1 is reset to 0 only on macOS. The flag change is remembered so
                    // it gets saved even when the folder list itself is skipped below.
                    if (import.useDriveId == 1 && Utils.IsMacOS())
                    {
                        import.useDriveId = 0;
                        changed = true;
                    }

                    var folderPath = import.FolderPath;
                    // Imports with no folder path, or whose path already contains the "$$$"
                    // separator, keep their path as stored. They are written back only when the
                    // macOS flag reset changed them.
                    if (folderPath == null || (folderPath != null && folderPath.Contains("$$$")))
                    {
                        if (changed)
                        {
                            _importsService.Update(import).Wait();
                        }

                        continue;
                    }
                    // The single stored entry is handed to Utils.SplitPaths, and whatever pieces
                    // it returns are joined back with "$$$". For example, pieces "A", "B", "A"
                    // become "A$$$B" after Distinct.
                    var folders = Utils.SplitPaths(folderPath);

                    var uniqueFolders = folders.Distinct();
                    import.FolderPath = string.Join("$$$", uniqueFolders.Distinct().ToArray());
                    // This Update runs for every import that reaches this point, whether or not
                    // the joined string differs from the stored one.
                    _importsService.Update(import).Wait();

                }

            }
            catch (Exception ex)
            {
                // An exception from any import ends the whole loop. Imports after the failing one
                // are not normalised during this Open call.
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        public void Close()
        {
        }

        public void OnSync(Action action)
        {

        }

        #region imports interface

        /// <summary>
        /// cleanup orphan data
        /// </summary>
        public async Task CleanUpOrphansAsync()
        {
            try
            {
                // Three statements in one raw batch. They remove every sound whose is_cloudpack is
                // non-zero, then every pack link and every pack row, so all cloud pack content is
                // cleared, not only unlinked rows.
                var query = "DELETE FROM sound WHERE is_cloudpack <> 0;DELETE FROM cloudpacks_sound;DELETE FROM cloudpacks";
                await _dbFactory.DbContext.Database.ExecuteSqlRawAsync(query);
                // SaveChanges runs after the raw batch and only flushes whatever the context is
                // already tracking. The raw DELETEs do not depend on it.
                _dbFactory.DbContext.SaveChanges();
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

        }

        /// <summary>
        /// Materialises the service result into a List, so callers get a list they can change. Any
        /// failure returns a new empty list.
        /// </summary>
        public async Task<IList<Import>> OnGetImportAllAsync()
        {
            try
            {
                return (await _importsService.GetAll()).ToList();
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return new List<Import>();
        }

        public async Task<IList<ImportSound>> OnGetImportAllSoundAsync(long importId)
        {
            try
            {
                // Returns only the link rows of the given import. An import id with no links
                // returns an empty list, the same as a failure does.
                return (await _importSoundService.GetImportAll(importId)).ToList();
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return new List<ImportSound>();
        }

        public async Task<IList<Sound>> OnGetAllSoundInImport(long importId)
        {
            try
            {

                // Shared sound projection. Blank or NULL bit_depth, channels, sample_rate and
                // sync_point become 0, and a blank or NULL rating becomes 3. NULL timecode,
                // is_edited, is_split and is_cloudpack become 0, and colorcode comes from the
                // groups row whose groupname equals the sound's group column. The same column list
                // is repeated in the missing-file and duplicate scans below, so a change to the
                // Sound mapping must be made in every copy.
                var query = "SELECT id,path,filename,description,length,case when bit_depth='' or bit_depth is null then 0 else bit_depth end as bit_depth,case when channels='' or channels is null then 0 else channels end as channels,date_added,"
                    + "case when sample_rate='' or sample_rate is null then 0 else sample_rate end as sample_rate,type,cd_title, artist, coding_history, original_date, originator_ref, originator,ifnull(timecode,0) as timecode,"
                    + "subcategory, category, comments, episode, frame_rate, [group], library, location, project_name,"
                    + "case when rating='' or rating is null then 3 else rating end as rating, tape, scene,"
                    + "case when sync_point='' or sync_point is null then 0 else sync_point end as sync_point, take,"
                    + "track_title, composer, designer, publisher, folder, genre,keywords,copyright,recordist,manufacturer,notes,microphone,directory, origination_time,unique_id,bpm,mood,short_id,cue_number,style,markers,ifnull(is_edited,0) as is_edited,ifnull(is_split,0) as is_split, ifnull(is_cloudpack, 0) as is_cloudpack,user1,user2,user3,user4,user5,user6,user7,user8,dummy,(select color from groups where groupname=[group]) as colorcode "
                    + "FROM sound nolock WHERE id in (select idSound from imports_sound where idImport=" + importId.ToString() + ")";
                return await _soundService.FromSqlRaw(query);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return new List<Sound>();
        }

        public async Task<IList<ImportSound>> OnGetImportAllSoundAsync()
        {
            try
            {
                return (await _importSoundService.GetImportAll()).ToList();
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return new List<ImportSound>();
        }

        #endregion

        #region cloudpack interface

        public async Task<IList<CloudPack>> OnGetCloudPackAllAsync()
        {
            try
            {
                return (await _cloudPackService.GetAll()).ToList();
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return new List<CloudPack>();
        }

        public async Task<CloudPack> OnGetCloudPackAsync(long Id)
        {
            try
            {
                // On failure this returns null rather than an empty object, so callers must check
                // for null.
                return await _cloudPackService.GetOne(Id);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return null;
        }

        public async Task<IList<CloudPackSound>> OnGetCloudPackAllSoundAsync()
        {
            try
            {
                return (await _cloudPackSoundService.GetAll()).ToList();
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return new List<CloudPackSound>();
        }

        #endregion

        #region group interface

        public async Task<IList<Group>> OnGetGroupAllAsync()
        {
            try
            {
                // The service result is returned as-is, not copied with ToList like the other list
                // getters.
                return await _groupsService.GetAll();
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return new List<Group>();
        }

        public async Task<IList<GroupSound>> OnGetGroupAllSoundAsync()
        {
            try
            {
                return (await _groupSoundService.GetAll()).ToList();
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return new List<GroupSound>();
        }

        #endregion

        public async Task<bool> IsDBEmpty()
        {
            try
            {
                // Reads at most one row. An empty sound table returns true, and any exception
                // returns false, so a failed check reads as "not empty".
                var sqlQuery = "SELECT * FROM sound LIMIT 1";
                var sounds = await _dbFactory.DbContext.Set<Sound>()
                .FromSqlRaw(sqlQuery, "")
                .ToListAsync();

                return sounds.Count == 0;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return false;
        }

        public Task<long> OnGetTotalCount()
        {
            try
            {
                var totalQuery = "SELECT count(rowid) FROM v_sound";
                // Counts rows of v_sound, not of sound, so the number depends on that table being
                // kept in step (see RebuildIndex). The work is synchronous and wrapped in a
                // completed Task.
                var count = _dbFactory.DbContext.Database.SqlQueryRaw<long>(totalQuery).ToList()[0];

                return Task.FromResult(count);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return Task.FromResult((long)0);
        }

        public async Task<(IList<Sound> records, long count)> OnGetFTSSoundAsync(KeyValuePair<string, string>[] searchFieldValuePairs, KeyValuePair<string, SearchModel>[] extraFieldValuePairs, long maxRecords)
        {
            var query = "";
            try
            {
                // SearchParser.BuildQuery returns both the page query (rawsql) and a matching
                // count query (totalsql). maxRecords is cast to int, which in the default
                // unchecked context wraps values above int.MaxValue.
                var sql = SearchParser.BuildQuery(searchFieldValuePairs, extraFieldValuePairs, (int)maxRecords);
                query = sql.rawsql;
                Utils.DeepLogWrite("Query: " + query);
                var items = await _ftsSoundService.Get(sql.rawsql);
                var totalQuery = sql.totalsql;
                // The total comes from a separate scalar query, so it counts every match while
                // items holds only the limited page. The code takes element [0] of the result.
                var total = _dbFactory.DbContext.Database.SqlQueryRaw<long>(totalQuery).ToList()[0];

                return (items, total);
            }
            catch (Exception ex)
            {
                // On failure the built query is logged at Info level before the error message, so
                // the failing SQL can be found in the log. query stays empty if BuildQuery itself
                // threw.
                Utils.LogWrite(LogEventType.Info, "Query: " + query);
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return (new List<Sound>(), 0);
        }

        public (IQueryable<Sound> records, long count) OnGetFTSSoundAsyncEx2(KeyValuePair<string, string>[] searchFieldValuePairs, KeyValuePair<string, SearchModel>[] extraFieldValuePairs, long maxRecords, bool isFTS = true)
        {
            try
            {
                var sql = SearchParser.BuildQuery(searchFieldValuePairs, extraFieldValuePairs, (int)maxRecords, isFTS);
                // Same as OnGetFTSSoundAsync but synchronous. The records are returned as whatever
                // IQueryable the FTS service's GetEx produces, while the count is executed at
                // once.
                var items = _ftsSoundService.GetEx(sql.rawsql);
                var totalQuery = sql.totalsql;
                var total = _dbFactory.DbContext.Database.SqlQueryRaw<long>(totalQuery).ToList()[0];

                return (items, total);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            // The fallback is an in-memory IQueryable, so callers can run the same LINQ operators
            // on it as on a real result.
            return (new List<Sound>().AsQueryable(), 0);
        }

        public async Task<IList<Sound>> OnGetFTSSoundAsyncEx(KeyValuePair<string, string>[] searchFieldValuePairs, KeyValuePair<string, SearchModel>[] extraFieldValuePairs, long maxRecords)
        {
            try
            {
                // Calls BuildQuery without the isFTS argument, so it uses that method's default.
                // Unlike the paired methods, no count query is run.
                var sql = SearchParser.BuildQuery(searchFieldValuePairs, extraFieldValuePairs, (int)maxRecords);

                return await _ftsSoundService.Get(sql.rawsql);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return new List<Sound>();
        }

        public async Task<(IList<Sound> records, long count)> OnGetSoundAsync(KeyValuePair<string, string>[] searchFieldValuePairs, KeyValuePair<string, SearchModel>[] extraFieldValuePairs, long maxRecords, bool isFTS = true)
        {
            string query = "";
            try
            {
                // isFTS is passed through to BuildQuery. The rows are then fetched with the plain
                // sound service instead of the FTS service.
                var sql = SearchParser.BuildQuery(searchFieldValuePairs, extraFieldValuePairs, (int)maxRecords, isFTS);
                query = sql.rawsql;
                Utils.DeepLogWrite("Query: " + query);
                var items = await _soundService.Get(sql.rawsql);
                var totalQuery = sql.totalsql;
                var total = _dbFactory.DbContext.Database.SqlQueryRaw<long>(totalQuery).ToList()[0];

                return (items, total);
            }
            catch (Exception ex)
            {
                // Here the error is logged before the query text, the reverse of the FTS variant.
                Utils.LogWrite(LogEventType.Error, ex.Message);
                Utils.LogWrite(LogEventType.Info, "Query: " + query);
            }

            return (new List<Sound>(), 0);
        }

        public (IQueryable<Sound> records, long count) OnGetSoundAsyncEx2(KeyValuePair<string, string>[] searchFieldValuePairs, KeyValuePair<string, SearchModel>[] extraFieldValuePairs, long maxRecords, bool isFTS)
        {
            try
            {
                var sql = SearchParser.BuildQuery(searchFieldValuePairs, extraFieldValuePairs, (int)maxRecords, isFTS);
                var items = _soundService.GetEx(sql.rawsql);
                var totalQuery = sql.totalsql;
                var total = _dbFactory.DbContext.Database.SqlQueryRaw<long>(totalQuery).ToList()[0];

                return (items, total);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return (new List<Sound>().AsQueryable(), 0);
        }

        public async Task<IList<Sound>> OnGetSoundAsyncEx(KeyValuePair<string, string>[] searchFieldValuePairs, KeyValuePair<string, SearchModel>[] extraFieldValuePairs, long maxRecords)
        {
            try
            {
                var sql = SearchParser.BuildQuery(searchFieldValuePairs, extraFieldValuePairs, (int)maxRecords);

                return await _soundService.Get(sql.rawsql);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return new List<Sound>();
        }

        public async Task<IList<Sound>> OnGetEditedRecordsAsync()
        {
            try
            {
                // Loads the sound set through GetAll(0) and filters is_edited == 1 in memory, so
                // the cost grows with the size of the whole table.
                var records = await _soundService.GetAll(0);

                var rator = records.Where(x => x.is_edited == 1).ToList();

                return rator;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return new List<Sound>();
        }

        public async Task<IList<Sound>> OnGetSoundAllAsync(long maxRecords)
        {
            try
            {
                return await _soundService.GetAll(maxRecords);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return new List<Sound>();
        }

        public async Task<IList<Sound>> OnGetSoundFromIdsAsync(long[] ids)
        {
            try
            {
                // Looks up sounds by an array of ids through the service. The service decides how
                // ids that are not found are reported.
                return await _soundService.Get(ids);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return new List<Sound>();
        }

        public async Task<IList<Sound>> OnGetSoundFromIdsAsync(long ids, int maxRecords = 0)
        {
            try
            {
                // Returns sounds with id greater than or equal to the given id. A maxRecords of 0
                // means no limit. Otherwise Take keeps the first maxRecords in the order GetAll
                // returns them, for example ids ≥ 100 with maxRecords 10 gives the first ten such
                // records in that order.
                if (maxRecords == 0)
                    return (await _soundService.GetAll(0)).Where(x => x.id >= ids).ToList();
                else
                    return (await _soundService.GetAll(0)).Where(x => x.id >= ids).Take(maxRecords).ToList();
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return new List<Sound>();
        }

        public async Task OnUpdateGroup(Group group)
        {
            // Check permissions before updating group
            if (!UserSessionManager.Instance.CanPerformOperation(OperationType.EditGroups))
            {
                // A denied permission is logged as a warning and the method returns normally.
                // Callers cannot tell a denial from a successful update.
                var message = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.EditGroups);
                Utils.LogWrite(LogEventType.Warning, "Permission Denied: " + message);
                return;
            }

            try
            {
                await _groupsService.Update(group);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        public async Task OnRemoveGroup(Group group)
        {
            // Check permissions before removing group
            if (!UserSessionManager.Instance.CanPerformOperation(OperationType.DeleteGroups))
            {
                var message = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.DeleteGroups);
                Utils.LogWrite(LogEventType.Warning, "Permission Denied: " + message);
                return;
            }

            try
            {
                // A group without an id is skipped and nothing happens. Otherwise the row is
                // deleted, changes are saved and the change tracker is cleared, so later queries
                // on this context do not reuse stale tracked entities.
                if (group.idGroup != null)
                {
                    await _groupsService.Delete(group.idGroup.Value);

                    await _dbFactory.DbContext.SaveChangesAsync();
                    _dbFactory.DbContext.ChangeTracker.Clear();
                }

            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        public async Task OnAddGroup(Group group)
        {
            // Check permissions before adding group
            if (!UserSessionManager.Instance.CanPerformOperation(OperationType.CreateGroups))
            {
                // A create request denied by permissions ends here without an exception, as with
                // the update and delete group methods.
                var message = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.CreateGroups);
                Utils.LogWrite(LogEventType.Warning, "Permission Denied: " + message);
                return;
            }

            try
            {
                await _groupsService.Add(group);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        /// <summary>
        /// Returns the new import id, or 0 when permission is denied, when the add fails, or when
        /// no id is set after saving. Callers such as CreateImportFromDB treat 0 as failure.
        /// </summary>
        public async Task<long> AddImport(Import import)
        {
            // Check permissions before adding import
            if (!UserSessionManager.Instance.CanPerformOperation(OperationType.ImportOperations))
            {
                var message = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.ImportOperations);
                Utils.LogWrite(LogEventType.Warning, "Permission Denied: " + message);
                return 0;
            }

            try
            {
                await _importsService.Add(import);
                // The id is read only after SaveChanges, so this relies on the key being filled in
                // on the tracked entity by that point.
                _dbFactory.DbContext.SaveChanges();

                if (import.idImport != null)
                {
                    if (import.idImport != null)
                    {
                        return import.idImport.Value;
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return 0;
        }

        public async Task AddImportSoundId(string importId, string maxId)
        {
            try
            {
                // Links every sound whose id is at or above maxId to the import in one
                // INSERT…SELECT. For example importId "7" and maxId "101" insert (7, 101), (7,
                // 102) and so on up to the current highest id. long.Parse throws on non-numeric
                // text, and that is caught and logged.
                var query = "INSERT INTO imports_sound(idImport,idSound) SELECT " + long.Parse(importId) + ", id FROM sound WHERE id >= " + long.Parse(maxId);

                await _importSoundService.ExecuteNoneQuery(query);
                _dbFactory.DbContext.SaveChanges();
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        public async Task AddImportSound(ImportSound importSound)
        {
            try
            {
                // Adds one link row without opening a transaction, so the caller is expected to
                // bracket a batch of these calls with BeginTransaction/CommitTransaction.
                await _importSoundService.AddWithoutTransaction(importSound);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        public async Task AddGroupSoundId(string groupId, string maxId)
        {
            try
            {
                // Same pattern as AddImportSoundId, but for groups_sound. Running it twice with
                // the same arguments inserts the same pairs again unless the table rejects
                // duplicates.
                var query = "INSERT INTO groups_sound(idGroup,idSound) SELECT " + long.Parse(groupId) + ", id FROM sound WHERE id >= " + long.Parse(maxId);
                await _groupSoundService.ExecuteNoneQuery(query);
                _dbFactory.DbContext.SaveChanges();
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        public async Task ClearAllLocalRecords()
        {
            try
            {
                // The transaction is opened on the sound service while the deletes go through the
                // imports service's WithoutTransaction method. How far that transaction covers
                // those deletes depends on the services sharing a context.
                await _soundService.BeginTransaction();
                var imports = await _importsService.GetAll();
                foreach (var import in imports)
                {
                    // Only import rows are deleted here. Whether their sounds and link rows go too
                    // depends on the service and the schema.
                    await _importsService.DeleteWithoutTransaction(import.idImport);
                }
                await _soundService.CommitTransaction();

                // Saving and clearing the tracker after the commit keeps the context from holding
                // entities for imports that no longer exist.
                await _dbFactory.DbContext.SaveChangesAsync();
                _dbFactory.DbContext.ChangeTracker.Clear();

            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        public async Task RemoveImport(long importId)
        {
            try
            {
                // importId is already a long, so Convert.ToInt64 returns it unchanged. Save and
                // tracker clear follow, as in the other delete methods.
                await _importsService.Delete(Convert.ToInt64(importId));

                await _dbFactory.DbContext.SaveChangesAsync();
                _dbFactory.DbContext.ChangeTracker.Clear();
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        /// <summary>
        /// Applies the first mapping whose non-empty key is a case-insensitive prefix of sPath and
        /// whose value is non-empty. Later mappings are not tried. The match is on raw characters,
        /// so key "D:\SFX" also matches "D:\SFX2\a.wav". A null path or null mappings throw, which
        /// is logged, and the original sPath is returned.
        /// </summary>
        private string GetRemappingPath(string sPath, KeyValuePair<string, string>[] pathMappings)
        {
            try
            {
                foreach (var pair in pathMappings)
                {
                    // Because the compare ignores case, the remainder is cut by key length rather
                    // than by the matched text. Key "D:\SFX" with value "E:\Lib" turns
                    // "d:\sfx\rain.wav" into "E:\Lib\rain.wav".
                    if (!string.IsNullOrEmpty(pair.Key) && !string.IsNullOrEmpty(pair.Value) && sPath.StartsWith(pair.Key, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Only the leading key is replaced.
                        return pair.Value + sPath.Substring(pair.Key.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return sPath;
        }

        /// <summary>
        /// get missing file Ids
        /// </summary>
        public async Task<List<long>> GetMissingFileIds(Func<Sound, string> funcGetFullPath, Action<long, long, long> progressAction)
        {
            // Scans all sounds for files that no longer exist on disk. The caller's function
            // builds each full path, and progress is reported as (total rows, rows checked,
            // missing so far). Any failure returns an empty list instead of a partial one.
            try
            {
                var missingIds = new List<long>();

                // Rows whose is_split is -2 are left out of the scan. Note that in SQL a NULL
                // is_split also fails the != test and is left out.
                var allSounds = await _soundService.FromSqlRaw("SELECT id,path,filename,description,length,case when bit_depth='' or bit_depth is null then 0 else bit_depth end as bit_depth,case when channels='' or channels is null then 0 else channels end as channels,date_added,"
                    + "case when sample_rate='' or sample_rate is null then 0 else sample_rate end as sample_rate,type,cd_title, artist, coding_history, original_date, originator_ref, originator,ifnull(timecode,0) as timecode, "
                    + "subcategory, category, comments, episode, frame_rate, [group], library, location, project_name,"
                    + "case when rating='' or rating is null then 3 else rating end as rating, tape, scene,"
                    + "case when sync_point='' or sync_point is null then 0 else sync_point end as sync_point, take,"
                    + "track_title, composer, designer, publisher, folder, genre,keywords,copyright,recordist,manufacturer,notes,microphone,directory, origination_time,unique_id,bpm,mood,short_id,cue_number,style,markers,ifnull(is_edited,0) as is_edited,ifnull(is_split,0) as is_split, ifnull(is_cloudpack, 0) as is_cloudpack,user1,user2,user3,user4,user5,user6,user7,user8,dummy,(select color from groups where groupname=[group]) as colorcode "
                    + " FROM sound nolock Where is_split != -2;");
                var total = allSounds.Count;
                var nCounter = 0;
                foreach (var sound in allSounds)
                {
                    // Encrypted or HTTP locations are skipped before the existence test. Skipped
                    // rows still count in total but not in nCounter, so the final progress value
                    // can stay below total.
                    if (Encryption.IsEncrypt(sound.folder) || Encryption.IsEncrypt(sound.path) || Encryption.IsHttpFile(sound.folder) || Encryption.IsHttpFile(sound.path))
                        continue;

                    // File.Exists returns false for a null or empty path and for paths it cannot
                    // access, so such sounds are reported as missing too.
                    if (File.Exists(funcGetFullPath.Invoke(sound)) == false)
                    {
                        if (sound.id != null)
                        {
                            missingIds.Add(sound.id.Value);
                        }
                    }

                    // Only allow a progress update every 25 records or the UI slows to a crawl.
                    if (nCounter % 25 == 0)
                    {
                        // Progress fires when nCounter is 0, 25, 50 and so on, before the
                        // increment. For 60 checked rows the callbacks come at 0, 25 and 50, and
                        // none is made at the end.
                        progressAction?.Invoke(total, nCounter, missingIds.Count);
                    }
                    nCounter++;
                }

                return missingIds;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return new List<long>();
        }

        public async Task<List<long>> GetMissingFileIdsInImport(long importId, Func<Sound, string> funcGetFullPath, Action<long, long, long> progressAction)
        {
            // Same scan as GetMissingFileIds, limited to sounds linked to one import through
            // imports_sound. The numeric import id is formatted into the SQL text.
            try
            {
                var missingIds = new List<long>();

                var allSounds = await _soundService.FromSqlRaw("SELECT id,path,filename,description,length,case when bit_depth='' or bit_depth is null then 0 else bit_depth end as bit_depth,case when channels='' or channels is null then 0 else channels end as channels,date_added,"
                    + "case when sample_rate='' or sample_rate is null then 0 else sample_rate end as sample_rate,type,cd_title, artist, coding_history, original_date, originator_ref, originator,ifnull(timecode,0) as timecode, "
                    + "subcategory, category, comments, episode, frame_rate, [group], library, location, project_name,"
                    + "case when rating='' or rating is null then 3 else rating end as rating, tape, scene,"
                    + "case when sync_point='' or sync_point is null then 0 else sync_point end as sync_point, take,"
                    + "track_title, composer, designer, publisher, folder, genre,keywords,copyright,recordist,manufacturer,notes,microphone,directory, origination_time,unique_id,bpm,mood,short_id,cue_number,style,markers,ifnull(is_edited,0) as is_edited,ifnull(is_split,0) as is_split, ifnull(is_cloudpack, 0) as is_cloudpack,user1,user2,user3,user4,user5,user6,user7,user8,dummy,(select color from groups where groupname=[group]) as colorcode "
                    + "FROM sound nolock Where is_split!=-2 AND id In (Select idSound From imports_sound Where idImport=" + importId.ToString() + ");");

                var total = allSounds.Count;
                var nCounter = 0;
                foreach (var sound in allSounds)
                {
                    if (Encryption.IsEncrypt(sound.folder) || Encryption.IsEncrypt(sound.path) || Encryption.IsHttpFile(sound.folder) || Encryption.IsHttpFile(sound.path))
                        continue;

                    if (File.Exists(funcGetFullPath.Invoke(sound)) == false)
                    {
                        if (sound.id != null)
                        {
                            missingIds.Add(sound.id.Value);
                        }
                    }

                    // Only allow a progress update every 25 records or the UI slows to a crawl.
                    if (nCounter % 25 == 0)
                    {
                        progressAction?.Invoke(total, nCounter, missingIds.Count);
                    }
                    nCounter++;
                }

                return missingIds;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return new List<long>();
        }

        /// <summary>
        /// Gets the ids of duplicate sound records in the database. SOLELY BASED ON THE PATH
        /// </summary>
        public async Task<List<long>> GetDuplicateFileIds(Func<Sound, string> funcGetFullPath, Action<long, long, long> progressAction)
        {
            // Reports every sound whose full path, as built by the caller, was already seen
            // earlier in the scan. The first row with a given path is kept and only later rows are
            // returned.
            try
            {
                // HashSet<string> uses ordinal, case-sensitive comparison. "C:\A.wav" and
                // "c:\a.wav" are therefore different paths here, and a null path counts as a value
                // like any other.
                var duplicateFolders = new HashSet<string>();
                var duplicateIds = new List<long>();

                var allSounds = await _soundService.FromSqlRaw("SELECT id,path,filename,description,length,case when bit_depth='' or bit_depth is null then 0 else bit_depth end as bit_depth,case when channels='' or channels is null then 0 else channels end as channels,date_added,"
                    + "case when sample_rate='' or sample_rate is null then 0 else sample_rate end as sample_rate,type,cd_title, artist, coding_history, original_date, originator_ref, originator,ifnull(timecode,0) as timecode, "
                    + "subcategory, category, comments, episode, frame_rate, [group], library, location, project_name,"
                    + "case when rating='' or rating is null then 3 else rating end as rating, tape, scene,"
                    + "case when sync_point='' or sync_point is null then 0 else sync_point end as sync_point, take,"
                    + "track_title, composer, designer, publisher, folder, genre,keywords,copyright,recordist,manufacturer,notes,microphone,directory, origination_time,unique_id,bpm,mood,short_id,cue_number,style,markers,ifnull(is_edited,0) as is_edited,ifnull(is_split,0) as is_split, ifnull(is_cloudpack, 0) as is_cloudpack,user1,user2,user3,user4,user5,user6,user7,user8,dummy,(select color from groups where groupname=[group]) as colorcode "
                    + " FROM sound nolock Where is_split!=-2 ;");

                var total = allSounds.Count;
                var nCounter = 0;
                foreach (var sound in allSounds)
                {
                    if (Encryption.IsEncrypt(sound.folder) || Encryption.IsEncrypt(sound.path) || Encryption.IsHttpFile(sound.folder) || Encryption.IsHttpFile(sound.path))
                        continue;

                    var folder = funcGetFullPath.Invoke(sound);

                    // For paths P, Q, P in scan order, only the third row's id is added. The order
                    // of rows from FromSqlRaw decides which copy counts as the original.
                    if (duplicateFolders.Contains(folder))
                    {
                        if (sound.id != null)
                        {
                            duplicateIds.Add(sound.id.Value);
                        }
                    }
                    else
                    {
                        duplicateFolders.Add(folder);
                    }

                    // Only allow a progress update every 25 records or the UI slows to a crawl.
                    if (nCounter % 25 == 0)
                    {
                        progressAction?.Invoke(total, nCounter, duplicateIds.Count);
                    }
                    nCounter++;
                }

                return duplicateIds;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return new List<long>();
        }

        public async Task<List<long>> GetDuplicateFileIdsInImport(long importId, Func<Sound, string> funcGetFullPath, Action<long, long, long> progressAction)
        {
            // Same duplicate detection as GetDuplicateFileIds, limited to one import's sounds, so
            // duplicates that span two imports are not found here.
            try
            {
                var duplicateFolders = new HashSet<string>();
                var duplicateIds = new List<long>();

                var allSounds = await _soundService.FromSqlRaw("SELECT id,path,filename,description,length,case when bit_depth='' or bit_depth is null then 0 else bit_depth end as bit_depth,case when channels='' or channels is null then 0 else channels end as channels,date_added,"
                    + "case when sample_rate='' or sample_rate is null then 0 else sample_rate end as sample_rate,type,cd_title, artist, coding_history, original_date, originator_ref, originator,ifnull(timecode,0) as timecode, "
                    + "subcategory, category, comments, episode, frame_rate, [group], library, location, project_name,"
                    + "case when rating='' or rating is null then 3 else rating end as rating, tape, scene,"
                    + "case when sync_point='' or sync_point is null then 0 else sync_point end as sync_point, take,"
                    + "track_title, composer, designer, publisher, folder, genre,keywords,copyright,recordist,manufacturer,notes,microphone,directory, origination_time,unique_id,bpm,mood,short_id,cue_number,style,markers,ifnull(is_edited,0) as is_edited,ifnull(is_split,0) as is_split, ifnull(is_cloudpack, 0) as is_cloudpack,user1,user2,user3,user4,user5,user6,user7,user8,dummy,(select color from groups where groupname=[group]) as colorcode "
                    + "FROM sound nolock Where is_split!=-2 AND id In (Select idSound From imports_sound Where idImport=" + importId.ToString() + ");");

                var total = allSounds.Count;
                var nCounter = 0;
                foreach (var sound in allSounds)
                {
                    if (Encryption.IsEncrypt(sound.folder) || Encryption.IsEncrypt(sound.path) || Encryption.IsHttpFile(sound.folder) || Encryption.IsHttpFile(sound.path))
                        continue;

                    var folder = funcGetFullPath.Invoke(sound);

                    if (duplicateFolders.Contains(folder))
                    {
                        if (sound.id != null)
                        {
                            duplicateIds.Add(sound.id.Value);
                        }
                    }
                    else
                    {
                        duplicateFolders.Add(folder);
                    }

                    // Only allow a progress update every 25 records or the UI slows to a crawl.
                    if (nCounter % 25 == 0)
                    {
                        progressAction?.Invoke(total, nCounter, duplicateIds.Count);
                    }
                    nCounter++;
                }

                return duplicateIds;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return new List<long>();
        }

        /// <summary>
        /// Removes the given sounds from one import during a rescan. Their links to importId are
        /// deleted, and sounds still linked to another import are kept. For the rest, group links
        /// and then the sound rows are deleted, and the missingIds link rows are deleted too.
        /// Everything runs between one BeginTransaction and CommitTransaction on the sound service.
        /// </summary>
        public async Task RemoveMissingSoundForRescan(Sound[] sounds, ImportSound[] missingIds, long importId)
        {
            try
            {
                // A null missingIds is treated as an empty array, so only the sounds argument
                // drives the deletes.
                if (missingIds == null)
                {
                    missingIds = new List<ImportSound>().ToArray();
                }
                await _soundService.BeginTransaction();

                var IdsContainingAnotherImport = new List<long>();

                // Both link tables are loaded once, before any delete, so the loops below work
                // from this snapshot rather than from the changing tables.
                var groupSounds = await _groupSoundService.GetAll();
                var importSounds = await _importSoundService.GetAll();

                foreach (var sound in sounds)
                {
                    // Finds every import link of the current sound. Example: sound 5 linked to
                    // imports 2 and 3, with importId 2, has its link to import 2 deleted, and it
                    // is recorded as kept because of import 3.
                    var tSounds = importSounds.Where(x => x.idSound == sound.id).ToList();
                    foreach (var tSound in tSounds)
                    {
                        // A link to the import being rescanned is deleted and the loop moves to
                        // the next link, so it never marks the sound as kept.
                        if (tSound.id != null && tSound.idImport != null && tSound.idImport.Value == importId)
                        {
                            await _importSoundService.DeleteWithoutTransaction(tSound.id);
                            continue;
                        }

                        // Any remaining link belongs to another import. The id is added once, and
                        // the sound is then excluded from the group-link and sound deletes below.
                        if (sound.id != null)
                        {
                            if (!IdsContainingAnotherImport.Contains(sound.id.Value))
                            {
                                IdsContainingAnotherImport.Add(sound.id.Value);
                            }
                        }
                    }
                }

                // These ids are link row ids (ImportSound.id), not sound ids, and are deleted as
                // given.
                foreach (var missingId in missingIds)
                {
                    await _importSoundService.DeleteWithoutTransaction(missingId.id);
                }

                foreach (var soundItem in sounds)
                {
                    if (soundItem.id != null)
                    {
                        if (IdsContainingAnotherImport.Contains(soundItem.id.Value))
                        {
                            continue;
                        }
                    }

                    // Group links are deleted before the sound row, so no groups_sound row is left
                    // pointing at a deleted sound.
                    var tGroupSounds = groupSounds.Where(x => x.idSound == soundItem.id).ToList();
                    foreach (var tGroupSound in tGroupSounds)
                    {
                        await _groupSoundService.DeleteWithoutTransaction(tGroupSound.id);
                    }
                }

                foreach (var sound in sounds)
                {
                    if (sound.id != null)
                    {
                        if (IdsContainingAnotherImport.Contains(sound.id.Value))
                        {
                            continue;
                        }
                    }

                    await _soundService.DeleteWithoutTransaction(sound.id);
                }

                // The commit is reached only if every delete succeeded. An exception skips it, and
                // the catch only logs the message.
                await _soundService.CommitTransaction();
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        public async Task OnRemoveSoundWithIds(List<long> ids)
        {
            try
            {
                // Builds a comma-separated IN list from the ids, for example [4, 9] gives "4,9".
                // An empty list produces the text "IN ()".
                var idList = string.Join(",", ids);
                // Four separate statements, not in a transaction: group links, sound rows, pack
                // links, then import links. A failure part way leaves the earlier deletes done.
                var query = "DELETE FROM groups_sound WHERE idSound IN (" + idList + ")";
                await _dbFactory.DbContext.Database.ExecuteSqlRawAsync(query);

                query = "DELETE FROM sound WHERE id IN (" + idList + ")";
                await _dbFactory.DbContext.Database.ExecuteSqlRawAsync(query);
                query = "DELETE FROM cloudpacks_sound WHERE idSound IN (" + idList + ")";
                await _dbFactory.DbContext.Database.ExecuteSqlRawAsync(query);

                query = "DELETE FROM imports_sound WHERE idSound IN (" + idList + ")";
                await _dbFactory.DbContext.Database.ExecuteSqlRawAsync(query);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        public async Task RunVacuum()
        {
            try
            {
                // SQLite's VACUUM rebuilds the database file and cannot run inside an open
                // transaction. Here it fails with an error that is only logged.
                await _dbFactory.DbContext.Database.ExecuteSqlRawAsync("VACUUM;");
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        public async Task OnRemoveSoundFromMaxId(long maxId)
        {
            try
            {
                // Selects sounds with id ≥ maxId in memory, then deletes them and their link rows
                // by id list. The sound rows are deleted before the link tables, so link rows stay
                // until their own statement runs.
                var records = (await _soundService.GetAll(0)).Where(x => x.id >= maxId);

                // For example records 120, 121 and 122 give "120,121,122". A null id is formatted
                // as empty text inside the list.
                var idList = string.Join(",", records.Select(x => $"{x.id}"));
                var sqlQuery = "DELETE FROM sound WHERE id IN (" + idList + ")";
                await _dbFactory.DbContext.Database.ExecuteSqlRawAsync(sqlQuery);

                sqlQuery = "DELETE FROM groups_sound WHERE idSound IN (" + idList + ")";
                await _dbFactory.DbContext.Database.ExecuteSqlRawAsync(sqlQuery);
                sqlQuery = "DELETE FROM imports_sound WHERE idSound IN (" + idList + ")";
                await _dbFactory.DbContext.Database.ExecuteSqlRawAsync(sqlQuery);
                sqlQuery = "DELETE FROM cloudpacks_sound WHERE idSound IN (" + idList + ")";
                await _dbFactory.DbContext.Database.ExecuteSqlRawAsync(sqlQuery);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        public async Task OnUpdateImport(Import import)
        {
            try
            {
                // Passes the import to the service unchanged. Folder list normalisation is not
                // done here, unlike in Open and OnRemapping.
                await _importsService.Update(import);
            }
            catch (Exception ex)
            { Utils.LogWrite(LogEventType.Error, ex.Message); }
        }

        public async Task OnUpdateCloudPack(CloudPack cloudPack)
        {
            try
            {
                await _cloudPackService.Update(cloudPack);
            }
            catch (Exception ex)
            { Utils.LogWrite(LogEventType.Error, ex.Message); }
        }

        /// <summary>
        /// Points records at a moved file. On macOS it matches the whole path field. Elsewhere it
        /// matches Path.Combine(folder, filename), which throws on a null folder or filename and so
        /// stops the call through the catch.
        /// </summary>
        public async Task OnRelinkSoundPaths(string oldPath, string newPath)
        {
            try
            {
                // The Where is deferred, so Count() and the foreach below each run the filter over
                // the loaded list. Each item is tested before it is changed.
                var records = (await _soundService.GetAll(0)).ToList().Where(x =>
                {
                    if (Utils.IsMacOS())
                        return x.path == oldPath;

                    return Path.Combine(x.folder, x.filename) == oldPath;
                });

                if (records.Count() > 0)
                {
                    // The matched entities are changed in place between BeginTransaction and
                    // CommitTransaction, and no Update call is made. The change is saved only if
                    // the service's commit writes tracked changes.
                    await _soundService.BeginTransaction();
                    foreach (var item in records)
                    {
                        // Off macOS the folder and the file name are both taken from newPath.
                        if (Utils.IsMacOS())
                            item.path = newPath;
                        else { item.folder = Path.GetDirectoryName(newPath); item.filename = Path.GetFileName(newPath); }
                    }
                    await _soundService.CommitTransaction();
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        public async Task OnUpdateSounds(List<Sound> sounds)
        {
            // Check permissions before updating sounds
            if (!UserSessionManager.Instance.CanPerformOperation(OperationType.SoundOperations))
            {
                // A denied bulk update logs and returns without touching any of the sounds.
                var message = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.SoundOperations);
                Utils.LogWrite(LogEventType.Warning, "Permission Denied: " + message);
                return;
            }

            try
            {
                // All updates share one transaction. If an Update throws, the commit is skipped
                // and only the error message is logged.
                await _soundService.BeginTransaction();
                foreach (var sound in sounds)
                {
                    await _soundService.Update(sound);
                }
                await _soundService.CommitTransaction();
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        public async Task OnUpdateSound(Sound sound)
        {
            // Check permissions before updating sound
            if (!UserSessionManager.Instance.CanPerformOperation(OperationType.SoundOperations))
            {
                var message = UserSessionManager.Instance.GetPermissionDeniedMessage(OperationType.SoundOperations);
                Utils.LogWrite(LogEventType.Warning, "Permission Denied: " + message);
                return;
            }

            try
            {
                // A single update with no transaction of its own, after the same permission check
                // as OnUpdateSounds.
                await _soundService.Update(sound);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        public async Task<IList<Sound>> OnGetAllRecords()
        {
            try
            {
                return await _soundService.GetAll(0);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return new List<Sound>();
        }

        public async Task<HashSet<string>> OnGetFieldValues(string fieldName)
        {
            // results is created outside the try, so an exception part way returns the values
            // collected so far instead of an empty set.
            var results = new HashSet<string>();
            try
            {
                var allRecords = await _soundService.GetAll(0);
                foreach (var item in allRecords)
                {
                    if (item != null)
                    {
                        // The field value is cast to string. A field holding another type throws
                        // InvalidCastException, which ends the scan with a partial result. Null
                        // and empty values are left out.
                        string sValue = (string)item.GetValue(fieldName);

                        if (!string.IsNullOrEmpty(sValue))
                        {
                            if (!results.Contains(sValue))
                                results.Add(sValue);
                        }
                    }
                }
                return results;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return results;
        }

        /// <summary>
        /// Rewrites the leading from prefix of path and folder on the given items to to, inside one
        /// sound service transaction. It returns true after the commit and false if anything threw.
        /// StartsWith here is case-sensitive and culture-aware.
        /// </summary>
        public async Task<bool> OnRemappingSoundRecords(IList<Sound> allItems, string from, string to)
        {
            try
            {
                await _soundService.BeginTransaction();
                foreach (var item in allItems)
                {
                    // Null paths are left alone. Only values that begin with from are candidates
                    // for rewriting.
                    if (item.path != null && item.path.StartsWith(from))
                    {
                        // When to is itself a prefix of from, every candidate already starts with
                        // to, so the guard below would block all of them. In that case the rewrite
                        // always runs, for example from "/Vol/A/B" and to "/Vol/A" turn
                        // "/Vol/A/B/x" into "/Vol/A/x".
                        if (from.StartsWith(to))
                        {
                            item.path = to + item.path.Substring(from.Length);
                        }
                        else
                        {
                            // When to extends from, values that already start with to are treated
                            // as remapped. For example, with from "/Vol/A" and to "/Vol/A/New",
                            // "/Vol/A/x" becomes "/Vol/A/New/x" and "/Vol/A/New/x" is left as it
                            // is, so running it twice does not nest the prefix.
                            if (!item.path.StartsWith(to))
                            {
                                item.path = to + item.path.Substring(from.Length);
                            }
                        }
                    }

                    // The folder field follows the same two rules as path, independently, so a
                    // record can have one field rewritten and not the other.
                    if (item.folder != null && item.folder.StartsWith(from))
                    {
                        if (from.StartsWith(to))
                        {
                            item.folder = to + item.folder.Substring(from.Length);
                        }
                        else
                        {
                            if (!item.folder.StartsWith(to))
                            {
                                item.folder = to + item.folder.Substring(from.Length);
                            }
                        }
                    }
                }
                await _soundService.CommitTransaction();

                return true;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Applies the same prefix remapping as OnRemappingSoundRecords to every sound and then to
        /// each import's "$$$"-separated folder list. The return value is true only if at least one
        /// import was changed. A remapping that changes only sounds returns false.
        /// </summary>
        public async Task<bool> OnRemapping(string from, string to)
        {
            bool changedImport = false;
            try
            {
                // Sounds are changed in place inside the transaction, and no Update call is made
                // for them here.
                var allItems = await _soundService.GetAll(0);

                await _soundService.BeginTransaction();
                foreach (var item in allItems)
                {
                    if (item.path != null && item.path.StartsWith(from))
                    {
                        if (from.StartsWith(to))
                        {
                            item.path = to + item.path.Substring(from.Length);
                        }
                        else
                        {
                            if (!item.path.StartsWith(to))
                            {
                                item.path = to + item.path.Substring(from.Length);
                            }
                        }
                    }

                    if (item.folder != null && item.folder.StartsWith(from))
                    {
                        if (from.StartsWith(to))
                        {
                            item.folder = to + item.folder.Substring(from.Length);
                        }
                        else
                        {
                            if (!item.folder.StartsWith(to))
                            {
                                item.folder = to + item.folder.Substring(from.Length);
                            }
                        }
                    }
                }
                await _soundService.CommitTransaction();

                var allImports = await _importsService.GetAll();
                foreach (var import in allImports)
                {
                    if (import.FolderPath != null && import.FolderPath.Length > 0)
                    {
                        // Splitting drops empty entries and Distinct removes repeated folders. The
                        // trimmed list is written back only if some entry was remapped.
                        var imports = import.FolderPath.Split("$$$", StringSplitOptions.RemoveEmptyEntries).Distinct().ToArray();

                        List<string> newFolders = new List<string>();
                        bool bNew = false;
                        foreach (var dir in imports)
                        {
                            // The same prefix rules as for sounds. When to is a prefix of from,
                            // every entry starting with from is rewritten. Otherwise entries
                            // already starting with to are kept as they are.
                            if (from.StartsWith(to))
                            {
                                if (dir.StartsWith(from))
                                {
                                    var newDir = to + dir.Substring(from.Length);
                                    newFolders.Add(newDir);
                                    bNew = true;

                                    continue;
                                }
                            }
                            else
                            {
                                if (!dir.StartsWith(to))
                                {
                                    if (dir.StartsWith(from))
                                    {
                                        var newDir = to + dir.Substring(from.Length);
                                        newFolders.Add(newDir);
                                        bNew = true;

                                        continue;
                                    }
                                }
                            }

                            // Entries that were not remapped are kept in their original order, so
                            // joining gives back the list with only the matching prefixes
                            // replaced.
                            newFolders.Add(dir);
                        }

                        if (bNew)
                        {
                            // Example: "D:\A$$$E:\B" remapped from "D:" to "F:" becomes
                            // "F:\A$$$E:\B", and the import is updated.
                            var newFolderStr = string.Join("$$$", newFolders.ToArray());
                            import.FolderPath = newFolderStr;

                            await _importsService.Update(import);
                            changedImport = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            // If an exception occurs after some imports were updated, true is still returned for
            // those. Sound changes already committed are not undone.
            return changedImport;
        }

        public async Task<string> OnGetSKUFromId(long id)
        {
            try
            {
                // Takes the first pack link for the sound id and reads that pack's SKU. No link,
                // no pack, a null SKU or an error all return an empty string.
                var cloudPackSound = (await _cloudPackSoundService.GetAll()).Where(x => x.idSound == id).FirstOrDefault();
                if (cloudPackSound != null)
                {
                    var cloudPack = await _cloudPackService.GetOne(cloudPackSound.idCloudPack);
                    if (cloudPack != null && cloudPack.SKU != null)
                        return cloudPack.SKU;
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return "";
        }

        public async Task<string> OnGetTrackTitleFromId(long id)
        {
            try
            {
                // Returns the track title, or an empty string when the sound is not found, has no
                // title, or the lookup fails.
                var sound = await _soundService.GetOne(id);
                if (sound != null && sound.track_title != null)
                {
                    return sound.track_title;
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return "";
        }

        public async Task<bool> RemoveCPDBFromCurrentDB(long idCloudPack)
        {
            try
            {
                // Deletes the pack row and saves. The method does not delete the pack's sound rows
                // or links itself, and it returns false only if an exception reaches the catch.
                await _cloudPackService.Delete(idCloudPack);
                await _dbFactory.DbContext.SaveChangesAsync();
                _dbFactory.DbContext.ChangeTracker.Clear();

                return true;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
                return false;
            }
        }

        public async Task<long> GetSoundMaxId()
        {
            try
            {
                // The sound set is loaded twice, once for the count and once for Max. Max over
                // nullable ids ignores nulls, so a table whose ids are all null also yields 0.
                long? maxId = 0;
                if ((await _soundService.GetAll(0)).Count > 0)
                {
                    var soundContext = await _soundService.GetAll(0);
                    // Example: ids 3, 8 and 5 give 8. CreateImportFromDB adds 1 to this value to
                    // find the first row it inserted.
                    maxId = soundContext.Max(x => x.id);
                }

                return maxId == null ? 0 : maxId.Value;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return 0;
        }

        public async Task<int> AddSound(Sound sound)
        {
            try
            {
                // Returns 1 for a successful add and 0 on failure, with no transaction opened, so
                // callers wrap batches with BeginTransaction/CommitTransaction.
                await _soundService.AddWithoutTransaction(sound);

                return 1;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return 0;
        }

        /// <summary>
        /// Declared async void, so the caller cannot await it. Control returns at the first await
        /// that does not complete at once, and statements after the call may run before the
        /// transaction has started. Exceptions are logged here instead of reaching the caller.
        /// </summary>
        public async void BeginTransaction()
        {
            try
            {
                await _soundService.BeginTransaction();
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        /// <summary>
        /// Also async void. The caller gets no signal when the commit has finished or failed, only
        /// a log entry on failure.
        /// </summary>
        public async void CommitTransaction()
        {
            try
            {
                await _soundService.CommitTransaction();
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }
        public SqliteConnection GetSqliteConnection()
        {
            // The cast assumes the context uses Microsoft.Data.Sqlite. With another provider it
            // throws InvalidCastException, and nothing here catches it.
            return (SqliteConnection)_dbFactory.DbContext.Database.GetDbConnection();
        }

        /// <summary>
        /// There is no try/catch here, so a failed Open or command reaches the caller. The scalar
        /// must be text. The method returns true only if it contains the exact fragment
        /// "db_is_ready": true with that spacing, and a null result returns false.
        /// </summary>
        public bool IsReady()
        {
            var conn = _dbFactory.DbContext.Database.GetDbConnection();

            conn.Open();
            using (var command = conn.CreateCommand())
            {
                command.CommandText = "pragma sync_status";
                string ver = (string)command.ExecuteScalar();
                if (ver == null)
                    return false;
                return ver.Contains("\"db_is_ready\": true");
            }

        }

        /// <summary>
        /// Copies every row of the attached CPDB.sound into sound with is_cloudpack set to 1 and
        /// is_split set to -1. The insert and select column lists must stay in the same order, and
        /// the tab inside the text is only whitespace.
        /// </summary>
        public static readonly string add_cpdata_sql = "insert into sound (path, filename, description, length, bit_depth, channels, date_added, sample_rate, type, cd_title, artist, coding_history, " +
                "original_date, originator_ref, originator, timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name, rating,\t" +
                "tape, scene, sync_point, take, track_title, composer, designer, publisher, folder, genre, keywords, copyright, recordist, manufacturer, notes, microphone, directory, is_cloudpack, is_split) select path, filename, description, " +
                "length, bit_depth, channels, date_added, sample_rate, type, cd_title, artist, coding_history, original_date, originator_ref, originator, timecode, subcategory, category, comments, episode, " +
                "frame_rate, [group], library, location, project_name, rating, tape, scene, sync_point, take, track_title, composer, designer, publisher, folder, genre, keywords, copyright, " +
                "recordist, manufacturer, notes, microphone, directory, 1, -1 " +
                "from CPDB.sound;";

        /// <summary>
        /// Identical to add_cpdata_sql except that is_cloudpack is written as 3. AddCPDBToCurrentDB
        /// chooses this one when the SKU ends with "-000".
        /// </summary>
        public static readonly string add_freecpdata_sql = "insert into sound (path, filename, description, length, bit_depth, channels, date_added, sample_rate, type, cd_title, artist, coding_history, " +
                    "original_date, originator_ref, originator, timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name, rating,\t" +
                    "tape, scene, sync_point, take, track_title, composer, designer, publisher, folder, genre, keywords, copyright, recordist, manufacturer, notes, microphone, directory, is_cloudpack, is_split) select path, filename, description, " +
                    "length, bit_depth, channels, date_added, sample_rate, type, cd_title, artist, coding_history, original_date, originator_ref, originator, timecode, subcategory, category, comments, episode, " +
                    "frame_rate, [group], library, location, project_name, rating, tape, scene, sync_point, take, track_title, composer, designer, publisher, folder, genre, keywords, copyright, " +
                    "recordist, manufacturer, notes, microphone, directory, 3, -1 " +
                    "from CPDB.sound;";

        /// <summary>
        /// Copies from the main sound table into the attached COLDB.sound with is_cloudpack 0 and
        /// is_split -1. The text ends in "where ", so a condition must always be appended before it
        /// is run.
        /// </summary>
        public static readonly string add_collectiondata_sql = "insert into COLDB.sound(path, filename, description, length, bit_depth, channels, date_added, sample_rate, type, cd_title, artist, " +
                   "coding_history, original_date, originator_ref, originator, timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name, rating,\t" +
                   "tape, scene, sync_point, take, track_title, composer, designer, publisher, folder, genre, keywords, copyright, recordist, manufacturer, notes, microphone, directory, is_cloudpack, is_split) select path, filename, " +
                   "description, length, bit_depth, channels, date_added, sample_rate, type, cd_title, artist, coding_history, original_date, originator_ref, originator, timecode, subcategory, category, comments, episode, " +
                   "frame_rate, [group], library, location, project_name, rating, tape, scene, sync_point, take, track_title, composer, designer, publisher, folder, genre, keywords, copyright, " +
                   "recordist, manufacturer, notes, microphone, directory, 0, -1 " +
                   "from sound where ";

        /// <summary>
        /// Attaches dbPath as COLDB, copies the sound rows whose files are in files, and detaches
        /// it. It returns the ExecuteNonQuery row count in a completed Task. The work runs
        /// synchronously on the shared connection, and on failure it logs, tries to detach and
        /// returns 0.
        /// </summary>
        public Task<long> CopyCollectionDataToNewDB(string dbPath, HashSet<string> files)
        {
            long ret = 0;
            var conn = _dbFactory.DbContext.Database.GetDbConnection();
            // Single quotes in the path are doubled so the path stays one SQL string literal.
            string sql = "ATTACH DATABASE '" + dbPath?.Replace("'", "''") + "' AS COLDB;";

            try
            {
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = sql;
                    _dbFactory.DbContext.Database.OpenConnection();
                    command.ExecuteNonQuery();
                }
                using (var command = conn.CreateCommand())
                {
                    sql = add_collectiondata_sql;
                    // On macOS rows are matched by the full path field, with each quote in a name
                    // doubled.
                    if (Utils.IsMacOS())
                    {
                        sql += $" path IN('{string.Join("','", files.Select(x => x?.Replace("'", "''")))}');";
                    }
                    else
                    {
                        // Elsewhere, the folder and the file name are matched as a pair. For
                        // example, "C:\A\x.wav" adds the pair ("C:\A", "x.wav").
                        sql += " (folder, filename) IN (VALUES (NULL, NULL)" + string.Concat(files.Select(x => ",('" + Path.GetDirectoryName(x)?.Replace("'", "''") + "','" + Path.GetFileName(x)?.Replace("'", "''") + "')")) + ");";
                    }

                    // The (NULL, NULL) seed row keeps the VALUES list non-empty when files is
                    // empty. Comparing with NULL is never true, so the seed matches no row.
                    command.CommandText = sql;
                    _dbFactory.DbContext.Database.OpenConnection();
                    // OpenConnection is called before each command so the attached alias stays on
                    // an open connection. The affected-row count is the number of sounds copied.
                    ret = command.ExecuteNonQuery();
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
                Utils.LogWrite(LogEventType.Error, ex.Message);
                // Called after a failure at any step, including when the attach itself failed. The
                // detach then fails, and the error is logged inside DetachDatabase.
                DetachDatabase("COLDB");
            }

            return Task.FromResult(ret);
        }

        public async Task<long> AddCPDBToCurrentDB(string cpDBPath, string serverName, string dispName, string sku, string downloadPath, string companyName, string purchasedDate, 
            string desc, string team, string userId)
        {
            try
            {

                // Unless the lowercased SKU contains the marker tested here, DBUtils.UpdateCPPath
                // runs on the pack file before it is attached. A null sku throws here, and the
                // outer catch returns 0.
                if (!sku.ToLower().Contains("bbc-000"))
                {
                    DBUtils.UpdateCPPath(cpDBPath, serverName, "bh-000", sku);
                }
                var cloudPackRecords = await _cloudPackService.GetAll();
                // Packs are matched by display name. If one already exists, its id is returned (0
                // if the id is null) and nothing is imported, so repeated calls do not copy the
                // same pack twice.
                var cpItem = cloudPackRecords.Where(x => x.CPName == dispName).FirstOrDefault();
                if (cpItem != null)
                {
                    return cpItem.idCloudPack == null ? 0 : cpItem.idCloudPack.Value;
                }

                var conn = _dbFactory.DbContext.Database.GetDbConnection();
                // Attach failure returns 0 at once. There is nothing to detach and no rows have
                // been added yet.
                string sql = "Attach Database '" + cpDBPath?.Replace("'", "''") + "' As CPDB;";
                try
                {
                    using (var command = conn.CreateCommand())
                    {
                        command.CommandText = sql;
                        _dbFactory.DbContext.Database.OpenConnection();
                        command.ExecuteNonQuery();
                    }
                }
                catch
                {
                    return 0;
                }

                long? maxId = 0;
                sql = "SELECT max(id) FROM sound";
                try
                {
                    using (var command = conn.CreateCommand())
                    {
                        command.CommandText = sql;
                        _dbFactory.DbContext.Database.OpenConnection();
                        // max(id) over an empty table is NULL, which comes back as DBNull. The as
                        // long? conversion turns it into null and then 0, so the new rows are all
                        // ids above 0.
                        maxId = (command.ExecuteScalar() as long?) ?? 0;
                    }
                }
                catch
                {
                    DetachDatabase("CPDB");
                    return 0;
                }

                try
                {
                    using (var command = conn.CreateCommand())
                    {
                        // The SKU suffix "-000" selects the statement that writes is_cloudpack 3.
                        // Any other SKU writes 1.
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
                    }
                }
                catch
                {
                    DetachDatabase("CPDB");
                    return 0;
                }

                // A detach failure is ignored, so the pack record is still created even if CPDB
                // stays attached.
                sql = "Detach Database CPDB;";
                try
                {
                    using (var command = conn.CreateCommand())
                    {
                        command.CommandText = sql;
                        _dbFactory.DbContext.Database.OpenConnection();
                        command.ExecuteNonQuery();
                    }
                }
                catch
                {
                }

                // SKUs containing "-000" anywhere take purchasedDate as DateAdded. Others take
                // today's ToShortDateString, whose format depends on the current culture. Note
                // that the earlier statement choice uses EndsWith while this uses Contains.
                string dateString = DateTime.Now.ToShortDateString();
                if (sku.Contains("-000"))
                    dateString = purchasedDate;
                // Convert.ToInt32 maps a null userId to 0 and throws on non-numeric text, which
                // reaches the outer catch.
                cpItem = new CloudPack() { DateAdded = dateString, PurchasedDate = purchasedDate, CPName = dispName, CompanyName = companyName, DownloadPath = downloadPath, idGroup = 0, isDimmed = 0, SKU = sku, Desc = desc, 
                    Team = team, UserId = Convert.ToInt32(userId)};
                try
                {
                    await _cloudPackService.Add(cpItem);
                }
                catch
                {
                    // If adding the pack row fails, the sound rows copied by this call (ids above
                    // maxId) are deleted and the exception is rethrown to the outer handler, which
                    // logs it and returns 0. For example, with maxId 500 the rows 501 and up are
                    // removed.
                    await _dbFactory.DbContext.Database.ExecuteSqlRawAsync("DELETE FROM sound WHERE id > {0}", maxId);
                    throw;
                }

                if (cpItem.idCloudPack != null)
                {
                    try
                    {
                        // Links every sound above the old maximum to the new pack. Continuing the
                        // example, rows 501 to 520 from a 20-row pack get cloudpacks_sound rows. A
                        // failure here is ignored, so the pack can exist without links.
                        sql = $"INSERT INTO cloudpacks_sound(idCloudPack,idSound) SELECT {cpItem.idCloudPack.Value}, id FROM sound WHERE id > {maxId}";

                        using (var command = conn.CreateCommand())
                        {
                            command.CommandText = sql;
                            _dbFactory.DbContext.Database.OpenConnection();
                            command.ExecuteNonQuery();
                        }
                    }
                    catch (Exception)
                    {

                    }
                }

                // The pack id is returned only if the add filled it in. Otherwise the method falls
                // through to return 0 even though rows were copied.
                _dbFactory.DbContext.SaveChanges();
                if (cpItem.idCloudPack != null)
                    return (long)cpItem.idCloudPack;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return 0;
        }

        public async Task<IList<GroupSound>> ReadGroupSound(long? idGroup)
        {
            try
            {
                // Filters the whole link table in memory by group id. A null idGroup matches only
                // links whose group id is also null.
                return (await _groupSoundService.GetAll()).Where(x => x.idGroup == idGroup).ToList();
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return new List<GroupSound>();
        }

        public async Task<IList<GroupSound>> GetGroupsForSound(long soundId)
        {
            try
            {
                // All group links of one sound, found by an in-memory filter over every link row.
                return (await _groupSoundService.GetAll()).Where(x => x.idSound == soundId).ToList();
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return new List<GroupSound>();
        }

        public async Task<bool> AddFilesToGroupWithoutTransaction(long? idGroup, long? idSound)
        {
            try
            {
                // .Value throws InvalidOperationException when either id is null. That is caught
                // and logged, and false is returned.
                var item = new GroupSound() { idGroup = idGroup.Value, idSound = idSound.Value };
                await _groupSoundService.AddWithoutTransaction(item);
                return true;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return false;
        }

        public async Task<bool> AddFilesToGroup(long? idGroup, long?[] idSounds)
        {
            try
            {
                // All links are added in one transaction. A null id in the array throws before the
                // commit, and the method returns false with no rollback call made here.
                await _groupSoundService.BeginTransaction();

                foreach (var idSound in idSounds)
                {
                    var item = new GroupSound() { idGroup = idGroup.Value, idSound = idSound.Value };
                    await _groupSoundService.AddWithoutTransaction(item);
                }

                await _groupSoundService.CommitTransaction();
                return true;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return false;
        }

        public async Task<bool> ContainsFileToGroup(long? idGroup, long? idSound)
        {
            try
            {
                // Returns true if at least one link with both ids exists. Lookup errors also
                // return false.
                var items = (await _groupSoundService.GetAll()).Where(x => x.idGroup == idGroup && x.idSound == idSound).ToList();
                if (items.Count > 0)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return false;
        }

        public async Task<bool> RemoveFileToGroup(long? idGroup, long? idSound)
        {
            try
            {
                var items = (await _groupSoundService.GetAll()).Where(x => x.idGroup == idGroup && x.idSound == idSound).ToList();
                if (items.Count > 0)
                {
                    // Only the first matching link is deleted. If the same pair was linked twice,
                    // one row remains.
                    await _groupSoundService.Delete(items[0].id);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return false;
        }

        public async Task<bool> RemoveFileToGroupWithoutTransaction(long? idGroup, long? idSound)
        {
            try
            {
                var items = (await _groupSoundService.GetAll()).Where(x => x.idGroup == idGroup && x.idSound == idSound).ToList();
                if (items.Count > 0)
                {
                    // Same as RemoveFileToGroup, but the delete joins whatever transaction the
                    // caller has opened.
                    await _groupSoundService.DeleteWithoutTransaction(items[0].id);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Moves every sound link of importId to targetImportId, appends the source import's folder
        /// list to the target's with "$$$", updates the target and deletes the source import. The
        /// link moves are committed before the folder merge, so a later failure, such as a missing
        /// import, leaves the links already moved.
        /// </summary>
        public async Task CombineImport(long importId, long targetImportId)
        {
            try
            {
                var imports = await _importsService.GetAll();
                var import = imports.Where(x => x.idImport == importId).FirstOrDefault();
                // The import list is loaded again before finding the target, so the two lookups
                // come from separate GetAll calls.
                imports = await _importsService.GetAll();
                var targetImport = imports.Where(x => x.idImport == targetImportId).FirstOrDefault();
                var fromImportSounds = await _importSoundService.GetImportAll(importId);
                await _importSoundService.BeginTransaction();

                foreach (var importSound in fromImportSounds)
                {
                    importSound.idImport = targetImportId;
                    // Each link row keeps its id and only its import id changes, so the sounds
                    // themselves are not copied or deleted.
                    await _importSoundService.UpdateWithoutTransaction(importSound);
                }

                await _importSoundService.CommitTransaction();

                // No de-duplication is done. Target "A$$$B" and source "C" give "A$$$B$$$C", and
                // string.Join writes a null folder path as an empty piece.
                targetImport.FolderPath = string.Join("$$$", targetImport.FolderPath, import.FolderPath);
                await _importsService.Update(targetImport);

                await _importsService.Delete(importId);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        /// <summary>
        /// With no argument it detaches FROMDB. Otherwise it detaches the given alias, written as a
        /// quoted literal with single quotes doubled. Errors, such as the alias not being attached,
        /// are only logged.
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
                    if (dbPath != "")
                    {
                        command.CommandText = $"DETACH Database '{dbPath?.Replace("'", "''")}'";
                    }
                    _dbFactory.DbContext.Database.OpenConnection();
                    command.ExecuteNonQuery();
                }
            }
            catch(Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }
        /// <summary>
        /// Needs FROMDB to be attached already. It reads the column list of FROMDB.sound and
        /// reports whether is_cloudpack and whether is_split are present, and an error leaves both
        /// flags false.
        /// </summary>
        private (bool iscp, bool issplit) IsOldDB()
        {
            var conn = _dbFactory.DbContext.Database.GetDbConnection();
            _dbFactory.DbContext.Database.OpenConnection();

            bool ret1 = false, ret2 = false;
            try
            {
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = "PRAGMA FROMDB.table_info(sound)";
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Column 1 of a table_info row is the column name. The compare is
                            // exact and case-sensitive.
                            var name = reader.GetString(1);
                            if (name == "is_cloudpack")
                            {
                                ret1 = true;
                            }
                            if (name == "is_split")
                            {
                                ret2 = true;
                            }
                        }
                    }
                }
            }catch(Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return (ret1, ret2);
        }
        /// <summary>
        /// Copies every sound from another SQLite file into the current database and records them
        /// as a new import. It returns (new import id, first new sound id), or (0, 0) when
        /// attaching, checking, copying or creating the import fails. FROMDB is detached on each
        /// path after a successful attach, except when an unexpected exception reaches the outer
        /// catch.
        /// </summary>
        public async Task<(long importId, long firstId)> CreateImportFromDB(string dbPath, string importName)
        {
            try
            {

                var conn = _dbFactory.DbContext.Database.GetDbConnection();
                _dbFactory.DbContext.Database.OpenConnection();
                using (var command = conn.CreateCommand())
                {
                    // The path is quoted with single quotes doubled. Attach failure returns (0, 0)
                    // before anything else is changed.
                    command.CommandText = $"Attach Database '{dbPath?.Replace("'", "''")}' As FROMDB;";
                    try
                    {
                        command.ExecuteNonQuery();
                    }catch {
                        return (0, 0);
                    }
                }

                try
                {
                    using (var command = conn.CreateCommand())
                    {
                        // Checks that the attached file has a table named sound. Files without one
                        // are detached and rejected.
                        command.CommandText = $"select case when (select exists(SELECT name FROM FROMDB.sqlite_master WHERE type='table' and name='sound'))=1 then 'ok' else 'ko' end";
                        var dbStatus = (string)command.ExecuteScalar();
                        if (dbStatus == "ko")
                        {
                            DetachDatabase();
                            return (0, 0);
                        }
                    }
                }
                catch
                {
                    DetachDatabase();
                    return (0, 0);
                }

                // The highest id before the copy marks where the new rows begin. Since
                // GetSoundMaxId returns 0 on its own errors, this catch seldom runs.
                long lastSoundId = 0;
                try
                {
                    var tSoundId = await GetSoundMaxId();
                    lastSoundId = tSoundId;
                }
                catch {
                    DetachDatabase();
                    return (0, 0); 
                }

                var checkOldDB = IsOldDB();
                var isOldDBCP = checkOldDB.iscp;
                var isOldDBSplit = checkOldDB.issplit;
                // The column list matches the CPDB statements. The text "bit_dept" + "h" joins
                // into bit_depth, so a change must keep both halves together.
                var query = "insert into sound (path, filename, description, length, bit_depth, channels, date_added, sample_rate, type, cd_title, artist, coding_history, original_date, originator_ref, originator, timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name, rating,\t" +
                    "tape, scene, sync_point, take, track_title, composer, designer, publisher, folder, genre, keywords, copyright, recordist, manufacturer, notes, microphone, directory, is_cloudpack, is_split) select path, filename, description, length, bit_dept" +
                    "h, channels, date_added, sample_rate, type, cd_title, artist, coding_history, original_date, originator_ref, originator, timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name, " +
                    "rating, tape, scene, sync_point, take, track_title, composer, designer, publisher, folder, genre, keywords, copyright, recordist, manufacturer, notes, microphone, directory, "; 
                // Source files without is_cloudpack get the constant 0 and those without is_split
                // get -1, so older schemas still fill every target column.
                if(isOldDBCP)
                    query += "is_cloudpack, ";
                else
                    query += "0, ";
                if (isOldDBSplit)
                    query += "is_split ";
                else
                    query += "-1 ";

                query += "from FROMDB.sound";
                try
                {
                    using (var command = conn.CreateCommand())
                    {
                        command.CommandText = query;
                        // The import is created only when at least one row was copied. An empty
                        // source sound table skips to the detach and returns (0, 0).
                        if (command.ExecuteNonQuery() > 0)
                        {
                            // Both dates use the fixed "yyyy/MM/dd HH:mm:ss" format, unlike the
                            // culture-dependent date used for cloud packs. FolderPath is set to an
                            // empty string.
                            var dateString = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                            var lastImportId = await AddImport(new Import() { ImportName = importName, FolderPath = "", DateAdded = dateString, DateScanned = dateString });

                            if (lastImportId > 0)
                            {
                                // Example: lastSoundId 1000 and a 50-row source give new ids from
                                // 1001. Those are linked to the import, and (importId, 1001) is
                                // returned.
                                await AddImportSoundId(lastImportId.ToString(), (lastSoundId + 1).ToString());
                                DetachDatabase();
                                return (lastImportId, lastSoundId + 1);
                            }
                            // If AddImport returned 0, for example when permission is denied, the
                            // copied rows above the old maximum are deleted again so no sounds are
                            // left without an import.
                            await _dbFactory.DbContext.Database.ExecuteSqlRawAsync("DELETE FROM sound WHERE id > {0}", lastSoundId);
                        }
                    }
                }
                catch
                {
                }

                // Reached when no row was copied or the copy threw. The exception is swallowed and
                // the method returns (0, 0).
                DetachDatabase();
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return (0, 0);
        }

        public void Reload()
        {
            try
            {
                // Each service is reloaded in turn. An exception from one stops the rest, and it
                // is only logged.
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
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        public Task<bool> RebuildIndex(string dbPath)
        {
            // Runs on a thread pool thread with its own non-pooled read-write connection to
            // dbPath, apart from the shared context. ReadWrite mode does not create a missing
            // file, so a wrong path makes the open fail and the task returns false.
            return Task.Run<bool>(() =>
            {
                string sf = new SqliteConnectionStringBuilder()
                {
                    DataSource = dbPath,
                    Pooling = false,
                    Mode = SqliteOpenMode.ReadWrite,
                }.ToString();
                try
                {
                    using (var conn = new SqliteConnection(sf))
                    {
                        conn.Open();
                        // The steps run in order without a transaction: drop v_sound, recreate it,
                        // fill it, then add the insert, update and delete triggers from DBUtils.
                        // If a step fails, the earlier steps are already done, for example v_sound
                        // may already be dropped.
                        using (var dropVSoundCommand = new SqliteCommand("DROP TABLE IF EXISTS " + "v_sound"))
                        {
                            dropVSoundCommand.Connection = conn;
                            dropVSoundCommand.ExecuteNonQuery();
                        }
                        using (var cvsounCmd = new SqliteCommand(DBUtils.create_v_sound_query))
                        {
                            cvsounCmd.Connection = conn;
                            cvsounCmd.ExecuteNonQuery();
                        }
                        using (var instVSoundCmd = new SqliteCommand(DBUtils.insert_vsound_query))
                        {
                            instVSoundCmd.Connection = conn;
                            instVSoundCmd.ExecuteNonQuery();
                        }
                        // The triggers are created after v_sound is filled, so the initial fill is
                        // not duplicated by the insert trigger.
                        using (var cmd = new SqliteCommand(DBUtils.trigger_insert))
                        {
                            cmd.Connection = conn;
                            cmd.ExecuteNonQuery();
                        }
                        using (var cmd = new SqliteCommand(DBUtils.trigger_update))
                        {
                            cmd.Connection = conn;
                            cmd.ExecuteNonQuery();
                        }
                        using (var cmd = new SqliteCommand(DBUtils.trigger_delete))
                        {
                            cmd.Connection = conn;
                            cmd.ExecuteNonQuery();
                        }
                        // With pooling off, closing the connection releases the file once the
                        // rebuild is done.
                        conn.Close();
                        return true;
                    }
                }
                catch (Exception)
                {
                }
                // Any failure inside the rebuild ends here. The exception is not logged, and the
                // task result is false.
                return false;
            });
        }
    }
}
