/*
 * Wraps one sqlite-net SQLiteConnection that holds a sound library: the sound table, the imports,
 * groups and cloudpacks tables, and the link tables imports_sound, groups_sound and
 * cloudpacks_sound. Open has to run first. It creates or migrates the tables, runs the view and
 * trigger statements from DBUtils and applies a few schema updates; after that the instance
 * methods work through the shared _Conn field. Most methods catch exceptions, log the message
 * through Utils.LogWrite and return an empty list, 0, false or "" instead of throwing. Multi-step
 * deletes and updates are bracketed by BeginTransaction and CommitTransaction, which join an open
 * transaction rather than nesting one. Outside databases come in by ATTACH (cloud packs,
 * collections) or through a second connection (CreateImportFromDB, RebuildIndex).
 */
using elvezo.Database.Domain.Entities;
using elvezo.Helper;
using elvezo.Model;
using Microsoft.EntityFrameworkCore;
using SQLite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace elvezo.Database
{
    /// <summary>
    /// Implements IDBProvider on top of sqlite-net. Each instance keeps its own connection in
    /// _Conn. The constructor is public, so objects other than Instance can exist, and each of them
    /// needs its own Open call.
    /// </summary>
    public class LSDBProvider : IDBProvider
    {
        /// <summary>
        /// Assigned only by Open and shared by every instance method. Before Open it is null, so
        /// calls that reach it throw; methods that use it inside their try block log that exception
        /// instead.
        /// </summary>
        SQLiteConnection _Conn;
        /// <summary>
        /// Copies every row of the attached CPDB.sound into sound, writing 1 into is_cloudpack and
        /// -1 into is_split. The column list has no id, so the rows get new ids. Columns that are
        /// not listed, such as bpm, mood, markers and user1 to user8, keep their defaults. The \t
        /// inside the list is only whitespace to SQLite.
        /// </summary>
        public static readonly string add_cpdata_sql = "insert into sound (path, filename, description, length, bit_depth, channels, date_added, sample_rate, type, cd_title, artist, coding_history, original_date, originator_ref, originator, timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name, rating,\ttape, scene, sync_point, take, track_title, composer, designer, publisher, folder, genre, keywords, copyright, recordist, manufacturer, notes, microphone, directory, is_cloudpack, is_split) select path, filename, description, length, bit_depth, channels, date_added, sample_rate, type, cd_title, artist, coding_history, original_date, originator_ref, originator, timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name, rating, tape, scene, sync_point, take, track_title, composer, designer, publisher, folder, genre, keywords, copyright, recordist, manufacturer, notes, microphone, directory, 1, -1 from CPDB.sound;";
        /// <summary>
        /// Same copy as add_cpdata_sql, except that is_cloudpack is set to 3.
        /// </summary>
        public static readonly string add_freecpdata_sql = "insert into sound (path, filename, description, length, bit_depth, channels, date_added, sample_rate, type, cd_title, artist, coding_history, original_date, originator_ref, originator, timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name, rating,\ttape, scene, sync_point, take, track_title, composer, designer, publisher, folder, genre, keywords, copyright, recordist, manufacturer, notes, microphone, directory, is_cloudpack, is_split) select path, filename, description, length, bit_depth, channels, date_added, sample_rate, type, cd_title, artist, coding_history, original_date, originator_ref, originator, timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name, rating, tape, scene, sync_point, take, track_title, composer, designer, publisher, folder, genre, keywords, copyright, recordist, manufacturer, notes, microphone, directory, 3, -1 from CPDB.sound;";
        /// <summary>
        /// Copies rows from sound into the attached COLDB.sound, with is_cloudpack 0 and is_split
        /// -1. The text ends with "where " and is not valid SQL alone: a condition has to be
        /// appended, which CopyCollectionDataToNewDB does.
        /// </summary>
        public static readonly string add_collectiondata_sql = "insert into COLDB.sound(path, filename, description, length, bit_depth, channels, date_added, sample_rate, type, cd_title, artist, coding_history, original_date, originator_ref, originator, timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name, rating,\ttape, scene, sync_point, take, track_title, composer, designer, publisher, folder, genre, keywords, copyright, recordist, manufacturer, notes, microphone, directory, is_cloudpack, is_split) select path, filename, description, length, bit_depth, channels, date_added, sample_rate, type, cd_title, artist, coding_history, original_date, originator_ref, originator, timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name, rating, tape, scene, sync_point, take, track_title, composer, designer, publisher, folder, genre, keywords, copyright, recordist, manufacturer, notes, microphone, directory, 0, -1 from sound where ";

        static LSDBProvider? _Inst = null;

        /// <summary>
        /// Creates the shared provider on the first read; every later read returns that same
        /// object.
        /// </summary>
        public static LSDBProvider Instance 
        { 
            get
            {
                if (_Inst == null)
                    _Inst = new LSDBProvider();

                return _Inst;
            }
        }

        /// <summary>
        /// Always null for this SQLite provider.
        /// </summary>
        public Infrastructure.DbFactory DBFactory => null;

        public LSDBProvider()
        {

        }

        /// <summary>
        /// Opens the database and brings its schema up to date, so it must run before any other
        /// instance method. Calling it again on the same instance replaces _Conn with a new
        /// connection and does not close the old one.
        /// </summary>
        public void Open(string connectionString)
        {
            // The second argument is sqlite-net's storeDateTimeAsTicks flag.
            _Conn = new SQLiteConnection(connectionString, true);
            if( _Conn == null)
                return;

            try
            {
                // sqlite-net's CreateTable creates the table when it is absent and otherwise adds
                // any mapped columns the table lacks. A failure here is rethrown to the caller,
                // unlike the schema updates below.
                _Conn.CreateTable<Sound>(CreateFlags.AutoIncPK);
                _Conn.CreateTable<Group>(CreateFlags.AutoIncPK);
                _Conn.CreateTable<Import>(CreateFlags.AutoIncPK);
                _Conn.CreateTable<CloudPack>(CreateFlags.AutoIncPK);
                _Conn.CreateTable<ImportSound>(CreateFlags.AutoIncPK);
                _Conn.CreateTable<GroupSound>(CreateFlags.AutoIncPK);
                _Conn.CreateTable<CloudPackSound>(CreateFlags.AutoIncPK);
            }
            catch
            { 
                throw;
            }
            // The v_sound statement and the triggers come from DBUtils. They run on every Open,
            // after the tables exist, because they refer to those tables.
            _Conn.Execute(DBUtils.create_v_sound_query);
            _Conn.Execute(DBUtils.trigger_delete);
            _Conn.Execute(DBUtils.trigger_insert);
            _Conn.Execute(DBUtils.trigger_update);

            _Conn.Execute(DBUtils.trigger_cloudpacks);
            _Conn.Execute(DBUtils.trigger_imports);
            _Conn.Execute(DBUtils.trigger_groups);

            //schema updates
            try
            {
                // Fails once the column exists. The empty catch turns that into a no-op, so Open
                // can run against databases of any age.
                _Conn.Execute("ALTER TABLE imports ADD COLUMN DateScanned DATE;");
            }
            catch { }
            try
            {
                // Must follow the ALTER above because it references DateScanned. It copies
                // DateAdded into imports whose DateScanned is null or empty.
                _Conn.Execute("UPDATE imports SET DateScanned=DateAdded WHERE DateScanned IS NULL OR DateScanned = '';");
            }
            catch { }
            try
            {
                // Each of these steps is wrapped on its own, so one failing statement does not
                // stop the ones after it.
                _Conn.Execute("Drop Table IF EXISTS split");
            }
            catch { }
            try
            {
                // Rows marked is_split = -2 are purged on each Open. The missing-file and
                // duplicate scans also exclude that value.
                _Conn.Execute("DELETE FROM sound WHERE is_split=-2");
            }
            catch { }

        }

        /// <summary>
        /// Closes _Conn if it was opened. The field keeps the closed connection, so a later call
        /// needs Open again.
        /// </summary>
        public void Close()
        {
            if (_Conn != null)
                _Conn.Close();
        }

        /// <summary>
        /// Begins a transaction only when none is open. Nested callers therefore share the outer
        /// transaction, and the first CommitTransaction ends it for all of them. Errors are logged,
        /// not thrown.
        /// </summary>
        public void BeginTransaction()
        {
            try
            {
                if (_Conn.IsInTransaction)
                    return;

                _Conn.BeginTransaction();
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        /// <summary>
        /// Does nothing when no transaction is open. If Commit throws, the transaction is rolled
        /// back and the error is logged, so the caller sees no exception and no changes are kept.
        /// </summary>
        public void CommitTransaction()
        {
            try
            {
                if (!_Conn.IsInTransaction)
                    return;

                _Conn.Commit();
            }
            catch (System.Exception ex)
            {
                _Conn.Rollback();
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        /// <summary>
        /// Empties all cloud-pack data: sound rows with a non-zero is_cloudpack, every
        /// cloudpacks_sound link and every cloudpacks row. It runs on the thread pool.
        /// </summary>
        public async Task CleanUpOrphansAsync()
        {
            string sql;
            try
            {
                // A null is_cloudpack gives NULL for "<> 0", so those rows are not deleted.
                sql = "DELETE FROM sound WHERE is_cloudpack <> 0;" +
                    "DELETE FROM cloudpacks_sound;" +
                    "DELETE FROM cloudpacks";


                await Task.Run(() =>
                {

                    // The text is split on ';' and each statement runs through its own Execute,
                    // because a single Execute compiles only one statement. RemoveEmptyEntries
                    // drops the empty piece after a trailing ';'. These three deletes are not
                    // inside a transaction.
                    foreach (var statement in sql.Split(';', StringSplitOptions.RemoveEmptyEntries))
                        _Conn.Execute(statement);
                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        /// <summary>
        /// Static form of BeginTransaction for a caller-supplied connection, with the same
        /// join-instead-of-nest rule. ClearAllLocalRecords(SQLiteConnection) uses it.
        /// </summary>
        static public void BeginTransaction(SQLiteConnection conn)
        {
            try
            {
                if (conn.IsInTransaction)
                    return;

                conn.BeginTransaction();
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        /// <summary>
        /// Static form of CommitTransaction: a no-op when no transaction is open, and a rollback
        /// plus a log entry when Commit fails.
        /// </summary>
        static public void CommitTransaction(SQLiteConnection conn)
        {
            try
            {
                if (!conn.IsInTransaction)
                    return;

                conn.Commit();
            }
            catch (System.Exception ex)
            {
                conn.Rollback();
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        /// <summary>
        /// Task.FromResult means the query runs synchronously on the caller's thread before the
        /// already-finished task is returned. The Task.Run methods below run on the thread pool
        /// instead. Errors give an empty list.
        /// </summary>
        public async Task<IList<Import>> OnGetImportAllAsync()
        {
            try
            {
                return await Task.FromResult(_Conn.Table<Import>().ToList());
            }
            catch(System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return new List<Import>();
        }
        public async Task<IList<ImportSound>> OnGetImportAllSoundAsync(long importId)
        {
            try
            {
                // sqlite-net turns the lambda into a WHERE on idImport, so only the links of that
                // one import are loaded.
                return await Task.FromResult(_Conn.Table<ImportSound>().Where(x=>x.idImport == importId).ToList());
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return new List<ImportSound>();
        }
        public async Task<IList<Sound>> OnGetAllSoundInImport(long importId)
        {
            try
            {
                string importQuery;
                // Reads the sounds linked to the import through imports_sound. Empty or null
                // bit_depth, channels, sample_rate and sync_point become 0, an empty or null
                // rating becomes 3, and null timecode and the is_* flags become 0. colorcode is
                // taken from the groups row whose groupname equals the sound's [group]. To SQLite,
                // the word after "FROM sound" is a table alias. The id is concatenated into the
                // text, which is safe only because it is a long.
                importQuery = "SELECT id,path,filename,description,length,case when bit_depth='' or bit_depth is null then 0 else bit_depth end as bit_depth,case when channels='' or channels is null then 0 else channels end as channels,date_added,case when sample_rate='' or sample_rate is null then 0 else sample_rate end as sample_rate,type,cd_title, artist, coding_history, original_date, originator_ref, originator,ifnull(timecode,0) as timecode,subcategory, category, comments, episode, frame_rate, [group], library, location, project_name,case when rating='' or rating is null then 3 else rating end as rating, tape, scene,case when sync_point='' or sync_point is null then 0 else sync_point end as sync_point, take,track_title, composer, designer, publisher, folder, genre,keywords,copyright,recordist,manufacturer,notes,microphone,directory, origination_time,unique_id,bpm,mood,short_id,cue_number,style,markers,ifnull(is_edited,0) as is_edited,ifnull(is_split,0) as is_split, ifnull(is_cloudpack, 0) as is_cloudpack,user1,user2,user3,user4,user5,user6,user7,user8,dummy,(select color from groups where groupname=[group]) as colorcode FROM sound nolock WHERE id in (select idSound from imports_sound where idImport=" + importId.ToString() + ")";

                return await Task.FromResult(_Conn.Query<Sound>(importQuery).ToList());
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return new List<Sound>();
        }
        public async Task<IList<ImportSound>> OnGetImportAllSoundAsync()
        {
            try
            {
                return await Task.FromResult(_Conn.Table<ImportSound>().ToList());
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return new List<ImportSound>();
        }
        public async Task<IList<CloudPack>> OnGetCloudPackAllAsync()
        {
            try
            {
                return await Task.FromResult(_Conn.Table<CloudPack>().ToList());
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return new List<CloudPack>();
        }
        /// <summary>
        /// Returns null when no cloud pack has this id, and also when the query fails.
        /// </summary>
        public async Task<CloudPack?> OnGetCloudPackAsync(long Id)
        {
            try
            {
                return await Task.FromResult(_Conn.Table<CloudPack>().Where(x=>x.idCloudPack == Id).FirstOrDefault());
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return null;
        }
        public async Task<IList<CloudPackSound>> OnGetCloudPackAllSoundAsync()
        {
            try
            {
                return await Task.FromResult(_Conn.Table<CloudPackSound>().ToList());
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return new List<CloudPackSound>();
        }
        public async Task<IList<Group>> OnGetGroupAllAsync()
        {
            try
            {
                return await Task.FromResult(_Conn.Table<Group>().ToList());
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return new List<Group>();
        }
        public async Task<IList<GroupSound>> OnGetGroupAllSoundAsync()
        {
            try
            {
                return await Task.FromResult(_Conn.Table<GroupSound>().ToList());
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return new List<GroupSound>();
        }
        /// <summary>
        /// Runs a query for any sound row. On failure it returns false, so an unreadable database
        /// is reported as not empty.
        /// </summary>
        public async Task<bool> IsDBEmpty()
        {
            try
            {
                return await Task.Run(() =>
                {
                    return !_Conn.Table<Sound>().Any();
                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Counts rows of v_sound, not of sound. The two can differ if v_sound is out of step,
        /// which RebuildIndex is there to repair.
        /// </summary>
        public async Task<long> OnGetTotalCount()
        {
            try
            {
                return await Task.Run(() =>
                {
                    return _Conn.ExecuteScalar<long>("SELECT count(rowid) FROM v_sound");
                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return 0;
        }

        /// <summary>
        /// Builds both queries with Services.SearchParser.BuildQuery, while the other search
        /// methods use Services.SqlBuilder.CreateQuery. The data and count queries run one after
        /// the other on the same thread-pool task. On failure it returns an empty list and 0.
        /// </summary>
        public async Task<(IList<Sound>, long)> OnGetFTSSoundAsync(KeyValuePair<string, string>[] searchFieldValuePairs, KeyValuePair<string, SearchModel>[] extraFieldValuePairs, long maxRecords)
        {
            try
            {
                var result = await Task.Run(() =>
                {
                    (string dataQuery, string countQuery) = Services.SearchParser.BuildQuery(searchFieldValuePairs, extraFieldValuePairs, (int)maxRecords, true);

                    var list = _Conn.Query<Sound>(dataQuery);

                    // The count comes from a separate query and is not limited by maxRecords. It
                    // can therefore be larger than the number of rows returned.
                    var totalCount = _Conn.ExecuteScalar<long>(countQuery);

                    return (list, totalCount);
                });

                return (result.list, result.totalCount);
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return (new List<Sound>(), 0);
        }

        /// <summary>
        /// Runs synchronously, despite its name. AsQueryable wraps the list already loaded, so LINQ
        /// applied to the result afterwards runs in memory, not in SQLite.
        /// </summary>
        public (IQueryable<Sound>, long) OnGetFTSSoundAsyncEx2(KeyValuePair<string, string>[] searchFieldValuePairs, KeyValuePair<string, SearchModel>[] extraFieldValuePairs, long maxRecords, bool isFTS = true)
        {
            try
            {
                (string dataQuery, string countQuery) = Services.SqlBuilder.CreateQuery(searchFieldValuePairs, extraFieldValuePairs, (int)maxRecords, isFTS);
                var dataList = _Conn.Query<Sound>(dataQuery).AsQueryable();

                var totalCount = _Conn.ExecuteScalar<long>(countQuery);
                
                return (dataList, totalCount);
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return (new List<Sound>().AsQueryable(), 0);
        }

        /// <summary>
        /// Only dataQuery is run; the countQuery that CreateQuery builds is ignored. isFTS is fixed
        /// to true.
        /// </summary>
        public async Task<IList<Sound>> OnGetFTSSoundAsyncEx(KeyValuePair<string, string>[] searchFieldValuePairs, KeyValuePair<string, SearchModel>[] extraFieldValuePairs, long maxRecords)
        {
            try
            {
                (string dataQuery, string countQuery) = Services.SqlBuilder.CreateQuery(searchFieldValuePairs, extraFieldValuePairs, (int)maxRecords, true);

                var list = await Task.FromResult(_Conn.Query<Sound>(dataQuery));

                return list;
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return new List<Sound>();
        }

        /// <summary>
        /// Same flow as OnGetFTSSoundAsync, but the queries come from SqlBuilder.CreateQuery and
        /// the caller chooses isFTS.
        /// </summary>
        public async Task<(IList<Sound>, long)> OnGetSoundAsync(KeyValuePair<string, string>[] searchFieldValuePairs, KeyValuePair<string, SearchModel>[] extraFieldValuePairs, long maxRecords, bool isFTS=true)
        {
            try
            {
                var result = await Task.Run(() =>
                {
                    (string dataQuery, string countQuery) = Services.SqlBuilder.CreateQuery(searchFieldValuePairs, extraFieldValuePairs, (int)maxRecords, isFTS);

                    var list = _Conn.Query<Sound>(dataQuery);

                    var totalCount = _Conn.ExecuteScalar<long>(countQuery);

                    return (list, totalCount);
                });

                return (result.list, result.totalCount);
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return (new List<Sound>(), 0);
        }

        /// <summary>
        /// Identical in behaviour to OnGetFTSSoundAsyncEx2 except that isFTS has no default.
        /// </summary>
        public (IQueryable<Sound>, long) OnGetSoundAsyncEx2(KeyValuePair<string, string>[] searchFieldValuePairs, KeyValuePair<string, SearchModel>[] extraFieldValuePairs, long maxRecords, bool isFTS)
        {
            try
            {
                (string dataQuery, string countQuery) = Services.SqlBuilder.CreateQuery(searchFieldValuePairs, extraFieldValuePairs, (int)maxRecords, isFTS);
                var dataList = _Conn.Query<Sound>(dataQuery).AsQueryable();

                var totalCount = _Conn.ExecuteScalar<long>(countQuery);
                
                return (dataList, totalCount);
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return (new List<Sound>().AsQueryable(), 0);
        }

        /// <summary>
        /// Same as OnGetFTSSoundAsyncEx: no count is run and isFTS is always true.
        /// </summary>
        public async Task<IList<Sound>> OnGetSoundAsyncEx(KeyValuePair<string, string>[] searchFieldValuePairs, KeyValuePair<string, SearchModel>[] extraFieldValuePairs, long maxRecords)
        {
            try
            {
                (string dataQuery, string countQuery) = Services.SqlBuilder.CreateQuery(searchFieldValuePairs, extraFieldValuePairs, (int)maxRecords, true);

                var list = await Task.FromResult(_Conn.Query<Sound>(dataQuery));

                return list;
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return new List<Sound>();
        }

        /// <summary>
        /// Returns only rows whose is_edited is exactly 1; a null is_edited does not match.
        /// </summary>
        public async Task<IList<Sound>> OnGetEditedRecordsAsync()
        {
            try
            {
                return await Task.FromResult(_Conn.Table<Sound>().Where(x => x.is_edited == 1).ToList());
            }
            catch(System.Exception ex)
            { 
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return new List<Sound>();
        }

        /// <summary>
        /// Take becomes a LIMIT on the unordered table, so which rows come back is not defined
        /// beyond the count.
        /// </summary>
        public async Task<IList<Sound>> OnGetSoundAllAsync(long maxRecords)
        {
            try
            {
                return await Task.FromResult(_Conn.Table<Sound>().Take((int)maxRecords).ToList());
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return new List<Sound>();
        }

        public async Task<IList<Sound>> OnGetSoundFromIdsAsync(long[] ids)
        {
            try
            {
                return await Task.Run(() =>
                {
                    // sqlite-net turns ids.Contains into an IN list. Rows with a null id are
                    // excluded first, so the cast to long cannot fail.
                    return _Conn.Table<Sound>().Where(x => x.id != null && ids.Contains((long)x.id)).ToList();
                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return new List<Sound>();
        }

        /// <summary>
        /// Returns every sound whose id is at least the given value. A maxRecords of 0 means no
        /// limit; for example, ids 100 with maxRecords 50 gives at most 50 rows with id &gt;= 100.
        /// </summary>
        public async Task<IList<Sound>> OnGetSoundFromIdsAsync(long ids, int maxRecords = 0)
        {
            try
            {
                if (maxRecords == 0)
                    return await Task.FromResult(_Conn.Table<Sound>().Where(x => x.id >= ids).ToList());
                return await Task.FromResult(_Conn.Table<Sound>().Where(x => x.id >= ids).Take(maxRecords).ToList());
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return new List<Sound>();
        }

        public async Task OnUpdateGroup(Group group)
        {
            try
            {
                await Task.Run(() =>
                {
                    _Conn.Update(group);
                    // Task.Run accepts a lambda that returns a Task and unwraps it, so returning
                    // Task.CompletedTask only ends the work.
                    return Task.CompletedTask;
                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        public async Task OnRemoveGroup(Group group)
        {
            try
            {
                await Task.Run(() =>
                {
                    // A group that has no key yet is skipped, because Delete needs the primary
                    // key. Only the group row itself is deleted here.
                    if (group.idGroup != null)
                        _Conn.Delete(group);
                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        /// <summary>
        /// sqlite-net fills the auto-increment idGroup into the passed object after the insert.
        /// </summary>
        public async Task OnAddGroup(Group group)
        {
            try
            {
                await Task.Run(() =>
                {
                    _Conn.Insert(group);
                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        /// <summary>
        /// Returns the id that sqlite-net wrote back into import.idImport after the insert. It
        /// returns 0 when the id stays null or the insert throws, and CreateImportFromDB checks for
        /// that 0.
        /// </summary>
        public async Task<long> AddImport(Import import)
        {
            try
            {
                return await Task.Run(() =>
                {
                    _Conn.Insert(import);

                    if (import.idImport != null)
                        return (long)import.idImport;

                    return 0;

                });

            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return 0;
        }

        public async Task AddImportSoundId(string importId, string maxId)
        {
            // Links every sound whose id is at least maxId to the import, so maxId acts as the
            // lowest id. For example, maxId "120" links ids 120, 121 and so on. Running it twice
            // for the same range adds the links twice.
            string sql = "INSERT INTO imports_sound(idImport,idSound) SELECT ?, id FROM sound WHERE id >= ?";

            try
            {
                await Task.Run(() =>
                {
                    _Conn.Execute(sql, importId, maxId);
                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        /// <summary>
        /// Inserts one link row; errors are logged and not rethrown.
        /// </summary>
        public async Task AddImportSound(ImportSound importSound)
        {
            try
            {
                await Task.Run(() =>
                {
                    _Conn.Insert(importSound);
                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        public async Task AddGroupSoundId(string groupId, string maxId)
        {
            string sql;
            try
            {
                // Same range rule as AddImportSoundId, but the links go into groups_sound.
                sql = "INSERT INTO groups_sound(idGroup,idSound) SELECT ?, id FROM sound WHERE id >= ?";
                await Task.Run(() =>
                {
                    _Conn.Execute(sql, groupId, maxId);
                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        /// <summary>
        /// Deletes every sound that is not linked to a cloud pack, then the group links of those
        /// sounds, then every imports_sound and imports row. All of this runs inside one
        /// transaction on the given connection.
        /// </summary>
        public static async Task ClearAllLocalRecords(SQLiteConnection conn)
        {
            try
            {
                await Task.Run(() =>
                {
                    // Query returns a materialised list, so the sound ids are still available for
                    // the group cleanup below after the rows are deleted.
                    var allSounds = conn.Query<Sound>("SELECT id,path,filename,description,length,case when bit_depth='' or bit_depth is null then 0 else bit_depth end as bit_depth,case when channels='' or channels is null then 0 else channels end as channels,date_added,case when sample_rate='' or sample_rate is null then 0 else sample_rate end as sample_rate,type,cd_title, artist, coding_history, original_date, originator_ref, originator,ifnull(timecode,0) as timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name,case when rating='' or rating is null then 3 else rating end as rating, tape, scene,case when sync_point='' or sync_point is null then 0 else sync_point end as sync_point, take, track_title, composer, designer, publisher, folder, genre,keywords,copyright,recordist,manufacturer,notes,microphone,directory, origination_time,unique_id,bpm,mood,short_id,cue_number,style,markers,ifnull(is_edited,0) as is_edited,ifnull(is_split,0) as is_split, ifnull(is_cloudpack, 0) as is_cloudpack,user1,user2,user3,user4,user5,user6,user7,user8,dummy,(select color from groups where groupname=[group]) as colorcode  FROM sound nolock Where id Not In (Select idSound From cloudpacks_sound);");
                    // The transaction starts after the read, so only the deletes are grouped. If a
                    // delete throws, the outer catch logs it and CommitTransaction is never
                    // reached.
                    BeginTransaction(conn);
                    foreach (Sound soundItem in allSounds)
                    {
                        conn.Delete(soundItem);
                    }

                     // groups is a TableQuery and is not loaded. Each Where below sends its own
                     // query, one per deleted sound.
                     var groups = conn.Table<GroupSound>();
                    if (groups.Any())
                    {
                        foreach (var soundItem in allSounds)
                        {
                            var gsArr = groups.Where(x=>x.idSound == soundItem.id).ToList();
                            if (gsArr.Count > 0)
                            {
                                foreach (var groupSound in gsArr)
                                {
                                    conn.Delete(groupSound);
                                }
                            }
                        }
                    }

                    // Unlike the sound delete, this removes every import link and every import,
                    // including those of cloud-pack sounds.
                    foreach (var importSound in conn.Table<ImportSound>())
                    {
                        conn.Delete(importSound);
                    }

                    foreach (var import in conn.Table<Import>())
                    {
                        conn.Delete(import);
                    }

                    CommitTransaction(conn);
                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        /// <summary>
        /// Same steps as the static overload, run on _Conn with the instance transaction helpers.
        /// </summary>
        public async Task ClearAllLocalRecords()
        {
            try
            {
                await Task.Run(() =>
                {
                    var allSounds = _Conn.Query<Sound>("SELECT id,path,filename,description,length,case when bit_depth='' or bit_depth is null then 0 else bit_depth end as bit_depth,case when channels='' or channels is null then 0 else channels end as channels,date_added,case when sample_rate='' or sample_rate is null then 0 else sample_rate end as sample_rate,type,cd_title, artist, coding_history, original_date, originator_ref, originator,ifnull(timecode,0) as timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name,case when rating='' or rating is null then 3 else rating end as rating, tape, scene,case when sync_point='' or sync_point is null then 0 else sync_point end as sync_point, take, track_title, composer, designer, publisher, folder, genre,keywords,copyright,recordist,manufacturer,notes,microphone,directory, origination_time,unique_id,bpm,mood,short_id,cue_number,style,markers,ifnull(is_edited,0) as is_edited,ifnull(is_split,0) as is_split, ifnull(is_cloudpack, 0) as is_cloudpack,user1,user2,user3,user4,user5,user6,user7,user8,dummy,(select color from groups where groupname=[group]) as colorcode  FROM sound nolock Where id Not In (Select idSound From cloudpacks_sound);");
                    BeginTransaction();
                    foreach (Sound soundItem in allSounds)
                    {
                        _Conn.Delete(soundItem);

                      
                    }

                    var groups = _Conn.Table<GroupSound>();
                    if (groups.Any())
                    {
                        foreach(var soundItem in allSounds)
                        {
                            var gsArr = groups.Where(x => x.idSound == soundItem.id).ToList();
                            if (gsArr.Count > 0)
                            {
                                foreach (var groupSound in gsArr)
                                {
                                    _Conn.Delete(groupSound);
                                }
                            }
                        }
                    }

                    foreach (var importSound in _Conn.Table<ImportSound>())
                    {
                        _Conn.Delete(importSound);
                    }

                    foreach (var import in _Conn.Table<Import>())
                    {
                        _Conn.Delete(import);
                    }
                    CommitTransaction();
                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        /// <summary>
        /// Deletes only the imports row. The imports_sound links and the sounds themselves are not
        /// touched here.
        /// </summary>
        public async Task RemoveImport(long importId)
        {
            try
            {
                await Task.Run(() =>
                {
                    var itemImport = _Conn.Table<Import>().Where(x => x.idImport == importId).FirstOrDefault();
                    if (itemImport != null)
                    {
                        _Conn.Delete(itemImport);
                    }
                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        /// <summary>
        /// Returns the ids of sounds whose file cannot be found, and reports progress while it
        /// checks. Rows with is_split = -2 are not read. On failure it returns an empty list.
        /// </summary>
        public async Task<List<long>> GetMissingFileIds(Func<Sound, string> funcGetFullPath, Action<long, long, long> progressAction)
        {
            try
            {
                return await Task.Run(() =>
                {
                    List<long> arrMissing = new List<long>();
                    var all = _Conn.Query<Sound>("SELECT id,path,filename,description,length,case when bit_depth='' or bit_depth is null then 0 else bit_depth end as bit_depth,case when channels='' or channels is null then 0 else channels end as channels,date_added,case when sample_rate='' or sample_rate is null then 0 else sample_rate end as sample_rate,type,cd_title, artist, coding_history, original_date, originator_ref, originator,ifnull(timecode,0) as timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name,case when rating='' or rating is null then 3 else rating end as rating, tape, scene,case when sync_point='' or sync_point is null then 0 else sync_point end as sync_point, take, track_title, composer, designer, publisher, folder, genre,keywords,copyright,recordist,manufacturer,notes,microphone,directory, origination_time,unique_id,bpm,mood,short_id,cue_number,style,markers,ifnull(is_edited,0) as is_edited,ifnull(is_split,0) as is_split, ifnull(is_cloudpack, 0) as is_cloudpack,user1,user2,user3,user4,user5,user6,user7,user8,dummy,(select color from groups where groupname=[group]) as colorcode  FROM sound nolock Where is_split != -2;").ToList();

                    int total = all.Count;
                    int located = 0;
                    foreach (var sound in all)                    
                    {
                        // funcGetFullPath is called for every row, even on macOS where the next
                        // step replaces its result.
                        string fullpath = funcGetFullPath(sound);
                        // On macOS the stored path is checked as it is, instead of the path the
                        // callback built.
                        if (Utils.IsMacOS())
                        {
                            fullpath = sound.path;
                        }

                        // Rows whose folder or path Encryption.IsEncrypt flags, and paths that
                        // start with "http", are not checked. They are also not counted in
                        // located.
                        if (!(Encryption.IsEncrypt(sound.folder) || Encryption.IsEncrypt(sound.path) || fullpath.StartsWith("http")))
                        {
                            if (File.Exists(fullpath) == false)
                            {
                                if (sound.id != null)
                                    arrMissing.Add((long)sound.id);
                            }

                            // located counts checked rows only, starting from 0, so the callback
                            // fires at 0, 25, 50 and so on. For example, 60 checked rows report at
                            // 0, 25 and 50. total includes skipped rows, so located can stay below
                            // total.
                            if (located % 25 == 0)
                            {
                                progressAction?.Invoke(total, located, arrMissing.Count);
                            }
                            located++;
                        }
                    }
                    return arrMissing;
                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return new List<long>();
        }

        /// <summary>
        /// Same scan as GetMissingFileIds, limited to sounds linked to importId.
        /// </summary>
        public async Task<List<long>> GetMissingFileIdsInImport(long importId, Func<Sound, string> funcGetFullPath, Action<long, long, long> progressAction)
        {
            try
            {
                return await Task.Run(() =>
                {
                    List<long> arrMissing = new List<long>();
                    var all = _Conn.Query<Sound>("SELECT id,path,filename,description,length,case when bit_depth='' or bit_depth is null then 0 else bit_depth end as bit_depth,case when channels='' or channels is null then 0 else channels end as channels,date_added,case when sample_rate='' or sample_rate is null then 0 else sample_rate end as sample_rate,type,cd_title, artist, coding_history, original_date, originator_ref, originator,ifnull(timecode,0) as timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name,case when rating='' or rating is null then 3 else rating end as rating, tape, scene,case when sync_point='' or sync_point is null then 0 else sync_point end as sync_point, take, track_title, composer, designer, publisher, folder, genre,keywords,copyright,recordist,manufacturer,notes,microphone,directory, origination_time,unique_id,bpm,mood,short_id,cue_number,style,markers,ifnull(is_edited,0) as is_edited,ifnull(is_split,0) as is_split, ifnull(is_cloudpack, 0) as is_cloudpack,user1,user2,user3,user4,user5,user6,user7,user8,dummy,(select color from groups where groupname=[group]) as colorcode  FROM sound nolock Where is_split!=-2 AND id In (Select idSound From imports_sound Where idImport=" + importId.ToString() +");");

                    int total = all.Count;
                    int located = 0;

                    foreach (var sound in all)
                    {
                        // Here the callback's path is always used; there is no macOS override.
                        string fullpath = funcGetFullPath(sound);

                        if (!(Encryption.IsEncrypt(sound.folder) || Encryption.IsEncrypt(sound.path) || fullpath.StartsWith("http")))
                        {
                            if (File.Exists(fullpath) == false)
                            {
                                if (sound.id != null)
                                    arrMissing.Add((long)sound.id);
                            }

                            if (located % 25 == 0)
                            {
                                progressAction?.Invoke(total, located, arrMissing.Count);
                            }
                            located++;
                        }
                    }
                    return arrMissing;
                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return new List<long>();
        }

        /// <summary>
        /// Returns the ids of rows whose full path was already seen. The first row met for a path
        /// is kept and every later one is listed, so three rows with one path yield two ids.
        /// </summary>
        public async Task<List<long>> GetDuplicateFileIds(Func<Sound, string> funcGetFullPath, Action<long, long, long> progressAction)
        {
            try
            {
                return await Task.Run(() =>
                {
                    HashSet<string> visited = new HashSet<string>();

                    List<long> arrRemove = new List<long>();
                    var all = _Conn.Query<Sound>("SELECT id,path,filename,description,length,case when bit_depth='' or bit_depth is null then 0 else bit_depth end as bit_depth,case when channels='' or channels is null then 0 else channels end as channels,date_added,case when sample_rate='' or sample_rate is null then 0 else sample_rate end as sample_rate,type,cd_title, artist, coding_history, original_date, originator_ref, originator,ifnull(timecode,0) as timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name,case when rating='' or rating is null then 3 else rating end as rating, tape, scene,case when sync_point='' or sync_point is null then 0 else sync_point end as sync_point, take, track_title, composer, designer, publisher, folder, genre,keywords,copyright,recordist,manufacturer,notes,microphone,directory, origination_time,unique_id,bpm,mood,short_id,cue_number,style,markers,ifnull(is_edited,0) as is_edited,ifnull(is_split,0) as is_split, ifnull(is_cloudpack, 0) as is_cloudpack,user1,user2,user3,user4,user5,user6,user7,user8,dummy,(select color from groups where groupname=[group]) as colorcode  FROM sound nolock Where is_split!=-2 ;").ToList();

                    int total = all.Count;
                    int located = 0;

                    foreach (var sound in all)
                    {
                        string fullpath = funcGetFullPath(sound);

                        if (!(Encryption.IsEncrypt(sound.folder) || Encryption.IsEncrypt(sound.path) || fullpath.StartsWith("http")))
                        {
                            // HashSet<string> compares with the default ordinal comparer, so paths
                            // that differ only in letter case count as different.
                            if (visited.Contains(fullpath))
                            {
                                if (sound.id != null)
                                    arrRemove.Add((long)sound.id);
                            }
                            else
                                visited.Add(fullpath);

                            if (located % 25 == 0)
                            {
                                progressAction?.Invoke(total, located, arrRemove.Count);
                            }
                            located++;
                        }
                    }
                    return arrRemove;
                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return new List<long>();
        }

        /// <summary>
        /// Same duplicate scan, limited to sounds linked to importId, so duplicates that lie in
        /// other imports are not found.
        /// </summary>
        public async Task<List<long>> GetDuplicateFileIdsInImport(long importId, Func<Sound, string> funcGetFullPath, Action<long, long, long> progressAction)
        {
            try
            {
                return await Task.Run(() =>
                {
                    HashSet<string> visited = new HashSet<string>();

                    List<long> arrRemove = new List<long>();
                    var all = _Conn.Query<Sound>("SELECT id,path,filename,description,length,case when bit_depth='' or bit_depth is null then 0 else bit_depth end as bit_depth,case when channels='' or channels is null then 0 else channels end as channels,date_added,case when sample_rate='' or sample_rate is null then 0 else sample_rate end as sample_rate,type,cd_title, artist, coding_history, original_date, originator_ref, originator,ifnull(timecode,0) as timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name,case when rating='' or rating is null then 3 else rating end as rating, tape, scene,case when sync_point='' or sync_point is null then 0 else sync_point end as sync_point, take, track_title, composer, designer, publisher, folder, genre,keywords,copyright,recordist,manufacturer,notes,microphone,directory, origination_time,unique_id,bpm,mood,short_id,cue_number,style,markers,ifnull(is_edited,0) as is_edited,ifnull(is_split,0) as is_split, ifnull(is_cloudpack, 0) as is_cloudpack,user1,user2,user3,user4,user5,user6,user7,user8,dummy,(select color from groups where groupname=[group]) as colorcode  FROM sound nolock Where is_split!=-2 AND id In (Select idSound From imports_sound Where idImport=" + importId.ToString() + ");").ToList();

                    int total = all.Count;
                    int located = 0;

                    foreach (var sound in all)
                    {
                        string fullpath = funcGetFullPath(sound);

                        if (!(Encryption.IsEncrypt(sound.folder) || Encryption.IsEncrypt(sound.path) || fullpath.StartsWith("http")))
                        {
                            if (visited.Contains(fullpath))
                            {
                                if (sound.id != null)
                                    arrRemove.Add((long)sound.id);
                            }
                            else
                                visited.Add(fullpath);

                            if (located % 25 == 0)
                            {
                                progressAction?.Invoke(total, located, arrRemove.Count);
                            }
                            located++;
                        }
                    }
                    return arrRemove;
                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return new List<long>();
        }

        /// <summary>
        /// Removes the given sounds from one import during a rescan. A sound that is also linked to
        /// another import keeps its row and groups. A sound that is linked only to importId, or to
        /// no import at all, loses its group links and its sound row. Everything runs in one
        /// transaction.
        /// </summary>
        public async Task RemoveMissingSoundForRescan(Sound[] sounds, ImportSound[] missingIds, long importId)
        {
            try
            {
                await Task.Run(() =>
                {
                    // A null missingIds is treated as empty so that the delete loop below can run.
                    if (missingIds == null) missingIds = new List<ImportSound>().ToArray();

                    BeginTransaction();

                    List<long> removeSoundIds = new List<long>();

                    var all_groups = _Conn.Table<GroupSound>();
                    var all_imports = _Conn.Table<ImportSound>();

                    //remove the links to this import; sounds that belong to other imports are kept
                    foreach (var sound in sounds)
                    {
                        // all_imports is a TableQuery, so each sound sends its own query for its
                        // import links.
                        var imports = all_imports.Where(x => x.idSound == sound.id).ToList();
                        foreach (var import in imports)
                        {
                            // Links to importId are deleted. Any other link puts the sound into
                            // removeSoundIds, and the later loops skip the sounds listed there.
                            // For example, a sound linked to imports 5 and 8, with importId 5,
                            // loses the link to 5 and is kept.
                            if (import.id != null && import.idImport != null && import.idImport == importId)
                            {
                                _Conn.Delete(import);
                            }
                            else
                            {
                                if (sound.id != null && !removeSoundIds.Contains((long)sound.id))
                                    removeSoundIds.Add((long)sound.id);
                            }
                        }
                    }

                    // These link rows are deleted whatever import they belong to.
                    foreach (var item in missingIds)
                    {
                        _Conn.Delete(item);
                    }

                    //remove from groups
                    foreach(var sound in sounds)
                    {
                        // A sound with a null id is never in removeSoundIds, so it goes on to the
                        // group and sound deletes.
                        if (sound.id != null && removeSoundIds.Contains((long)sound.id))
                            continue;

                        var gsArr = all_groups.Where(x => x.idSound == sound.id).ToList();
                        foreach (var groupSound in gsArr)
                        {
                            _Conn.Delete(groupSound);
                        }
                    }
                    
                    //remove from the sound library
                    foreach(var sound in sounds)
                    {
                        if (sound.id != null && removeSoundIds.Contains((long)sound.id))
                            continue;

                        _Conn.Delete(sound);
                    }
                    CommitTransaction();
                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        /// <summary>
        /// Deletes the sounds with the given ids together with their group and import links. The
        /// reads happen before the transaction; the deletes are done inside it.
        /// </summary>
        public async Task OnRemoveSoundWithIds(List<long> ids)
        {
            try
            {
                await Task.Run(() =>
                {
                    // The sound rows are loaded before any delete so that Delete has their primary
                    // keys.
                    var rows = _Conn.Table<Sound>().Where(x => x.id != null && ids.Contains((long)x.id)).ToList();

                    var gs = _Conn.Table<GroupSound>();
                    BeginTransaction();

                    // When groups_sound is empty, the per-id lookups are skipped entirely.
                    if (gs.Any())
                    {
                        foreach (var id in ids)
                        {
                            var gsArr = gs.Where(x => x.idSound == id).ToList();
                            if (gsArr.Count > 0)
                            {
                                // Every group link of each id is deleted.
                                foreach (var groupSound in gsArr)
                                    _Conn.Delete(groupSound);
                            }
                        }
                    }

                    foreach (var item in rows)
                    {
                        _Conn.Delete(item);
                    }

                    // Import links are removed per id, with one query per id, whether or not a
                    // sound row with that id existed.
                    var imports = _Conn.Table<ImportSound>();
                    foreach (var id in ids)
                    {
                        var arr = imports.Where(x => x.idSound == id).ToList();
                        foreach(var item in arr)
                        {
                            _Conn.Delete(item);
                        }
                    }

                    CommitTransaction();
                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        /// <summary>
        /// Runs synchronously and returns a finished task. SQLite refuses VACUUM while a
        /// transaction is open; that error is logged.
        /// </summary>
        public Task RunVacuum()
        {
            try
            {
                if (_Conn != null)
                    _Conn.Execute("VACUUM;");
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Deletes every sound with id &gt;= maxId, then the group and import links of those ids.
        /// The three statements run one by one, outside any transaction.
        /// </summary>
        public async Task OnRemoveSoundFromMaxId(long maxId)
        {
            try
            {
                await Task.Run(() =>
                {
                    // The ids are read first because all three deletes are built from the same
                    // list. This also means that links to ids with no sound row are not removed.
                    var rows = _Conn.Table<Sound>().Where(x => x.id >= maxId).ToList();

                    // Ids are written as quoted literals, for example "IN ('7','8')". When no row
                    // matches, the list is empty and the statement deletes nothing.
                    var sql = "DELETE FROM sound WHERE id IN (" + string.Join(",", rows.Select(x => $"'{x.id}'")) + ")";
                    _Conn.Execute(sql);

                    sql = "DELETE FROM groups_sound WHERE idSound IN (" + string.Join(",", rows.Select(x => $"'{x.id}'")) + ")";
                    _Conn.Execute(sql);

                    sql = "DELETE FROM imports_sound WHERE idSound IN (" + string.Join(",", rows.Select(x => $"'{x.id}'")) + ")";
                    _Conn.Execute(sql);

                    
                });

            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        /// <summary>
        /// Update matches by primary key and writes every mapped column of the object.
        /// </summary>
        public async Task OnUpdateImport(Import import)
        {
            try
            {
                await Task.Run(() =>
                {
                    _Conn.Update(import);

                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        /// <summary>
        /// Same key-based full-row update, for a cloud pack.
        /// </summary>
        public async Task OnUpdateCloudPack(CloudPack cloudPack)
        {
            try
            {
                await Task.Run(() =>
                {
                    _Conn.Update(cloudPack);
                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        /// <summary>
        /// Points every sound that matches oldPath at newPath inside one transaction. On macOS it
        /// matches and sets the path column; elsewhere it matches folder combined with filename.
        /// </summary>
        public async Task OnRelinkSoundPaths(string oldPath, string newPath)
        {
            try
            {
                await Task.Run(() =>
                {
                    // ToList loads the whole table, so the platform check and Path.Combine run in
                    // C#. rows stays a lazy filter over that list and is evaluated again by Count
                    // and by the loop.
                    var rows = _Conn.Table<Sound>().ToList().Where(x=> (Utils.IsMacOS() ? x.path == oldPath : Path.Combine(x.folder, x.filename) == oldPath));
                    if (rows.Count() > 0)
                    {
                        this.BeginTransaction();
                        foreach (Sound item in rows)
                        {
                            if (Utils.IsMacOS())
                            {
                                item.path = newPath;
                            }
                            else
                            {
                                // On platforms other than macOS the folder and the filename are
                                // both taken from newPath.
                                var folderPath = Path.GetDirectoryName(newPath);
                                item.folder = folderPath;
                                item.filename = Path.GetFileName(newPath);
                            }
                            _Conn.Update(item);
                        }
                        this.CommitTransaction();
                    }
                });

            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        /// <summary>
        /// Updates every given sound in one transaction. If an update throws, the inner catch rolls
        /// back and rethrows, and the outer catch logs it, so nothing from the batch is kept.
        /// </summary>
        public async Task OnUpdateSounds(List<Sound> sounds)
        {
            try
            {
                await Task.Run(() =>
                {
                    // If the caller already has a transaction open, this joins it. A failure here
                    // then also rolls back the caller's earlier work.
                    this.BeginTransaction();
                    try
                    {
                        foreach (Sound item in sounds)
                        {
                            _Conn.Update(item);
                        }
                    }
                    catch
                    {
                        if (_Conn.IsInTransaction) { _Conn.Rollback(); }
                        throw;
                    }
                    this.CommitTransaction();
                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        /// <summary>
        /// A single update without a transaction.
        /// </summary>
        public async Task OnUpdateSound(Sound sound)
        {
            try
            {
                await Task.Run(() =>
                {
                    _Conn.Update(sound);

                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        /// <summary>
        /// Loads every sound row as stored, without the normalising CASE expressions used in the
        /// raw SELECTs.
        /// </summary>
        public async Task<IList<Sound>> OnGetAllRecords()
        {
            try
            {
                return await Task.Run(() =>
                {
                    return _Conn.Table<Sound>().ToList();
                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return new List<Sound>();
        }

        /// <summary>
        /// Collects the distinct non-empty values of one field across all sounds by walking the
        /// whole table in memory. When reading fails, the set filled so far is returned.
        /// </summary>
        public async Task<HashSet<String>> OnGetFieldValues(String fieldName)
        {
            HashSet<String> results = new HashSet<String>();

            try
            {
                return await Task.Run(() =>
                {
                    foreach (var item in _Conn.Table<Sound>())
                    {
                        if (item == null)
                            continue;

                        // The value read for fieldName is cast to String, so the field has to hold
                        // text. Any other type throws, and that ends the walk.
                        var value = (String)item.GetValue(fieldName);
                        if (!String.IsNullOrEmpty(value) && !results.Contains(value))
                            results.Add(value);
                    }
                    return results;
                });

            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return results;
        }

        /// <summary>
        /// Rewrites a leading from prefix to to in path and folder of the given sounds, and saves
        /// only the rows that changed, all in one transaction. It returns true when the loop
        /// finishes and false after a logged exception.
        /// </summary>
        public async Task<bool> OnRemappingSoundRecords(IList<Sound> allItems, string from, string to)
        {
            return await Task.Run(() =>
            {
                try
                {
                    this.BeginTransaction();

                    foreach (Sound item in allItems)
                    {
                        bool isChanged = false;
                        if (item.path != null && item.path.StartsWith(from))
                        {
                            // This guard keeps a row that is already under to from being prefixed
                            // twice when to extends from. For example, with from "/a" and to
                            // "/a/b", the path "/a/b/c" is skipped while "/a/c" becomes "/a/b/c".
                            // When from itself starts with to, every match is rewritten.
                            if (from.StartsWith(to) || !item.path.StartsWith(to))
                            {
                                // Only the leading from is swapped. For example, path "/a/x/a/y"
                                // with from "/a" and to "/b" becomes "/b/x/a/y".
                                item.path = to + item.path.Substring(from.Length);
                                isChanged = true;
                            }
                        }
                        // folder follows the same prefix rule as path, on its own test, so a row
                        // can change in one column and not the other.
                        if (item.folder != null && item.folder.StartsWith(from))
                        {
                            if (from.StartsWith(to) || !item.folder.StartsWith(to))
                            {
                                item.folder = to + item.folder.Substring(from.Length);
                                isChanged = true;
                            }
                        }

                        if (isChanged)
                        {
                            _Conn.Update(item);
                        }
                    }

                    // Commits only when every update succeeded. On an exception the commit is
                    // skipped and false is returned.
                    this.CommitTransaction();

                    return true;
                }
                catch (System.Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, ex.Message);
                }
                return false;
            });
        }

        /// <summary>
        /// Applies the same prefix rewrite to every sound in the table, then to the folder lists
        /// stored in imports. It returns true only if some import's FolderPath changed; sound
        /// changes alone give false.
        /// </summary>
        public async Task<bool> OnRemapping(string from, string to)
        {
            return await Task.Run(() =>
            {
                try
                {
                    bool bResult = false;

                    // allItems is a TableQuery, so the loop streams rows from SQLite while it
                    // updates them.
                    TableQuery<Sound> allItems = _Conn.Table<Sound>();
                    this.BeginTransaction();

                    foreach (Sound item in allItems)
                    {
                        bool isChanged = false;
                        if (item.path != null && item.path.StartsWith(from))
                        {
                            if (from.StartsWith(to) || !item.path.StartsWith(to))
                            {
                                item.path = to + item.path.Substring(from.Length);
                                isChanged = true;
                            }
                        }
                        if (item.folder != null && item.folder.StartsWith(from))
                        {
                            if (from.StartsWith(to) || !item.folder.StartsWith(to))
                            {
                                item.folder = to + item.folder.Substring(from.Length);
                                isChanged = true;
                            }
                        }

                        if (isChanged)
                        {
                            _Conn.Update(item);
                        }
                    }

                    // Sound changes are committed here. The import updates below run outside any
                    // transaction.
                    this.CommitTransaction();


                    var imports = _Conn.Table<Import>();
                    foreach(var import in imports)
                    {
                        if (import.FolderPath != null && import.FolderPath.Length > 0)
                        {
                            // FolderPath holds folders separated by "$$$". RemoveEmptyEntries
                            // drops empty pieces, for example from "$$$B", and Distinct drops
                            // repeats, so a changed list is written back without them.
                            var arr = import.FolderPath.Split("$$$", StringSplitOptions.RemoveEmptyEntries).Distinct().ToArray();

                            List<string> arrNew = new List<string>();
                            bool bChanged = false;


                            foreach (var folder in arr)
                            {
                                // The condition matches the sound rule above: the folder must
                                // start with from, and it must not already be under to unless from
                                // starts with to.
                                if ((from.StartsWith(to) || !folder.StartsWith(to)) && folder.StartsWith(from))
                                {
                                    var sFolderNew = to + folder.Substring(from.Length);
                                    arrNew.Add(sFolderNew);

                                    bChanged = true;
                                }
                                else
                                {
                                    arrNew.Add(folder);
                                }
                            }

                            // Unchanged imports are not written, so their stored text, repeats and
                            // empty parts included, stays as it was.
                            if (bChanged)
                            {
                                var sNew = string.Join("$$$",arrNew.ToArray());
                                import.FolderPath = sNew;
                                _Conn.Update(import);
                                bResult = true;
                            }
                        }
                    }
                    return bResult;
                }
                catch (System.Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, ex.Message);
                }
                return false;
            });
        }

        /// <summary>
        /// Follows the first cloudpacks_sound link of the sound to its cloud pack and returns that
        /// pack's SKU. It returns "" when there is no link, no pack, no SKU or an error.
        /// </summary>
        public async Task<String> OnGetSKUFromId(long id)
        {
            try
            {
                return await Task.Run(() =>
                {
                    var csArray = _Conn.Table<CloudPackSound>();

                    var cloudPackItem = csArray.Where(x => x.idSound == id).FirstOrDefault();
                    if (cloudPackItem != null)
                    {
                        var cp = _Conn.Table<CloudPack>().Where(x => x.idCloudPack == cloudPackItem.idCloudPack).FirstOrDefault();
                        if (cp != null && cp.SKU != null)
                        {
                            return cp.SKU;
                        }
                    }
                    return "";
                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return "";
        }

        /// <summary>
        /// Returns "", never null, when the sound or its track_title is missing or the query fails.
        /// </summary>
        public async Task<string?> OnGetTrackTitleFromId(long id)
        {
            try
            {
                return await Task.Run<string?>(() =>
                {
                    var sound = _Conn.Table<Sound>().Where(x => x.id != null && x.id == id).FirstOrDefault();
                    if (sound != null && sound.track_title != null)
                        return sound.track_title;

                    return "";
                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return "";
        }

        /// <summary>
        /// Deletes only the cloudpacks row. The copied sounds and their cloudpacks_sound links
        /// stay. It returns true even when no pack had that id.
        /// </summary>
        public async Task<bool> RemoveCPDBFromCurrentDB(long idCloudPack)
        {
            return await Task.Run(() =>
            {
                try
                {
                    var cloudpacksTable = _Conn.Table<CloudPack>();

                    //remove from cloudpack table
                    var cp = cloudpacksTable.Where(x => x.idCloudPack == idCloudPack).FirstOrDefault();
                    if(cp != null)
                    {
                        _Conn.Delete(cp);
                    }

                    return true;
                }
                catch (System.Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, ex.Message);
                }
                return false;
            });
        }

        public async Task<long> GetSoundMaxId()
        {
            try
            {
                return await Task.Run(() =>
                {
                    long maxId = 0;
                    var sounds = _Conn.Table<Sound>();
                    // Any guards against calling Max on an empty table, so an empty table gives 0.
                    // Max over the nullable id also gives null when every id is null, and ?? turns
                    // that into 0.
                    if (sounds.Any())
                    {
                        maxId = sounds.Max(x => x.id) ?? 0;
                    }
                    return maxId;
                });

            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return 0;
        }

        /// <summary>
        /// Returns sqlite-net's count of inserted rows, 1 on success and 0 on error. The new id is
        /// written back into sound.
        /// </summary>
        public async Task<int> AddSound(Sound sound)
        {
            try
            {
                return await Task.Run(() =>
                {
                    return _Conn.Insert(sound);
                });

            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return 0;
        }

        /// <summary>
        /// The error text from IsReady is dropped; only the bool is returned.
        /// </summary>
        public bool IsReady()
        {
            string? err;
            return _Conn.IsReady(out err);
        }

        public void OnSync(Action action)
        {
            _Conn.OnSync(action);
        }

        /// <summary>
        /// Copies the sound rows for the given files from this database into the database at
        /// dbPath, which is attached as COLDB for the duration. It returns the number of rows
        /// inserted, or 0 on error.
        /// </summary>
        async public Task<long> CopyCollectionDataToNewDB(string dbPath, HashSet<String> files)
        {
            long result = 0;
            try
            {
                return await Task.Run(() =>
                {
                    // The path is bound as a parameter, so quotes in it need no escaping.
                    string queryAttachDB = "ATTACH DATABASE ? AS COLDB;";

                    // COLDB must be detached again afterwards, which the finally below does even
                    // when the insert throws.
                    _Conn.Execute(queryAttachDB, dbPath);
                    try
                    {

                    string sQuery = add_collectiondata_sql;
                    if (Utils.IsMacOS())
                    {
                        // Single quotes are doubled so file names go into the IN list as literals.
                        // On macOS matching is by full path; elsewhere it is by folder and
                        // filename as a pair.
                        sQuery = sQuery + $" path IN('" + string.Join("','", files.Select(x => x.Replace("'", "''"))) + "');";
                    }
                    else
                    {
                        // Folder and filename are matched as pairs, so only the selected files are
                        // copied. The leading NULL row never matches.
                        sQuery = sQuery + $" (folder, filename) IN (VALUES (NULL, NULL)" + string.Concat(files.Select(x => ",('" + Path.GetDirectoryName(x)?.Replace("'", "''") + "','" + Path.GetFileName(x).Replace("'", "''") + "')")) + ");";
                    }

                    // Execute returns the number of rows that the INSERT ... SELECT added to
                    // COLDB.sound. An empty files set matches no rows.
                    result = _Conn.Execute(sQuery);
                    }
                    finally
                    {
                    // Runs even when the insert throws. The exception then propagates to the outer
                    // catch, which logs it and returns 0.
                    _Conn.Execute("DETACH DATABASE COLDB;");
                    }

                    return result;
                });
                
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Imports a downloaded cloud-pack database into this one. It returns the id of the
        /// existing pack with the same display name, or copies all of the pack's sounds, adds a
        /// cloudpacks row and links every copied sound to it. It returns 0 on failure.
        /// </summary>
        async public Task<long> AddCPDBToCurrentDB(string cpDBPath, string serverName, string dispName, string sku, string downloadPath, string companyName, string purchasedDate, string desc, string team, string userId)
        {

            try
            {
                return await Task.Run<long>(async () =>
                {
                    // DBUtils.UpdateCPPath is called on the pack file before anything is read,
                    // unless the lowercased sku contains that marker.
                    if (!sku.ToLower().Contains("bbc-000"))
                    {
                        DBUtils.UpdateCPPath(cpDBPath, serverName, "bh-000", sku);
                    }

                    //check if it is already in the currentdb
                    var csArray = _Conn.Table<CloudPack>();
                    // A pack counts as already present when a cloudpacks row has the same CPName.
                    // In that case nothing is attached or copied.
                    var cp = csArray.Where(x => x.CPName == dispName).FirstOrDefault();
                    if (cp != null)
                    {
                            return cp.idCloudPack != null ? (long)cp.idCloudPack : 0;
                    }

                    string queryAttachDB = "Attach Database ? As CPDB;";

                    // The pack file is attached as CPDB so that it can be read through _Conn; the
                    // finally below detaches it.
                    _Conn.Execute(queryAttachDB, cpDBPath);

                    long idMaxRecord = 0;

                    try
                    {
                        var allSounds = _Conn.Query<Sound>("select * from CPDB.sound");

                        // bFree depends on the sku ending with "-000", while the date rule below
                        // only needs it to contain "-000". A sku such as "x-000-y" therefore gets
                        // is_cloudpack 1 but takes its date from purchasedDate.
                        bool bFree = sku.EndsWith("-000");

                        List<Sound> cpyItems = new();
                        foreach (var item in allSounds)
                        {
                            var cloned = new Sound();
                            // CopyWithoutId leaves the id unset, so the insert assigns new ids and
                            // the pack's own ids are ignored.
                            cloned.CopyWithoutId(item);

                            cloned.is_cloudpack = bFree ? 3 : 1;
                            cpyItems.Add(cloned);
                        }

                        // InsertAll with true runs in one transaction and writes the new ids back
                        // into cpyItems. idMaxRecord is then one less than the first new id; for
                        // example, first id 501 gives 500, so "id > 500" selects exactly the
                        // copied rows.
                        _Conn.InsertAll(cpyItems,true);

                        //get max id from the sound
                        idMaxRecord = (long)cpyItems[0].id! - 1;
                    }
                    finally
                    {
                        queryAttachDB = "Detach Database CPDB;";

                        // Detaching happens before the cloudpacks insert, so a failure in that
                        // insert cannot leave CPDB attached.
                        _Conn.Execute(queryAttachDB);
                    }

                    // By default DateAdded is today's short date in the current culture; for
                    // "-000" skus it is the purchase date.
                    string dateAdded = DateTime.Now.ToShortDateString();
                    if (sku.Contains("-000"))
                        dateAdded = purchasedDate;


                    // Convert.ToInt32 throws on a userId that is not a number. That exception is
                    // caught by the outer catch, and the sounds copied above stay in the table.
                    CloudPack cloudPack = new CloudPack() { DateAdded = dateAdded, PurchasedDate = purchasedDate, CPName = dispName, CompanyName = companyName, DownloadPath = downloadPath, idGroup = 0, isDimmed = 0, SKU = sku, Desc = desc, Team = team, UserId = Convert.ToInt32(userId) };

                    // A failed insert is logged and leaves idCloudPack null. In that case the copied
                    // sound rows are removed again, no cloudpacks_sound rows are written and 0 is
                    // returned.
                    try
                    {
                        _Conn.Insert(cloudPack);

                    }
                    catch (Exception ex)
                    {
                        Utils.LogWrite(LogEventType.Error, ex.Message);
                        _Conn.Execute("DELETE FROM sound WHERE id > ?", idMaxRecord);
                    }

                    if (cloudPack.idCloudPack != null)
                    {
                        // Links every sound with id above idMaxRecord, that is, every copied row
                        // and any row inserted after it.
                        string sql = $"INSERT INTO cloudpacks_sound(idCloudPack,idSound) SELECT {cloudPack.idCloudPack.Value}, id FROM sound WHERE id > {idMaxRecord}";
                        _Conn.Execute(sql);
                    }

                    if (cloudPack.idCloudPack != null)
                        return cloudPack.idCloudPack.Value;

                    return 0;

                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return 0;
        }

        /// <summary>
        /// With a null idGroup, sqlite-net compares against NULL, which in SQL matches no rows.
        /// </summary>
        public async Task<IList<GroupSound>> ReadGroupSound(long? idGroup)
        {
            try
            {
                return await Task.Run(() =>
                {
                    return _Conn.Table<GroupSound>().Where(x => x.idGroup == idGroup).ToList();
                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return new List<GroupSound>();
        }

        /// <summary>
        /// Lists every group link of one sound, one row per group.
        /// </summary>
        public async Task<IList<GroupSound>> GetGroupsForSound(long soundId)
        {
            try
            {
                return await Task.Run(() =>
                {
                    return _Conn.Table<GroupSound>().Where(x => x.idSound == soundId).ToList();
                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return new List<GroupSound>();
        }

        /// <summary>
        /// idGroup.Value and idSound.Value throw InvalidOperationException when null. That is
        /// caught and logged, and false is returned without inserting anything.
        /// </summary>
        public async Task<bool> AddFilesToGroupWithoutTransaction(long? idGroup, long? idSound)
        {
            try
            {
                return await Task.Run(() =>
                {
                    GroupSound groupSound = new GroupSound() { idGroup = idGroup.Value, idSound = idSound.Value};
                    _Conn.Insert(groupSound);

                    return true;
                });

            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Inserts one link per sound id, with no transaction. If an element is null, the
        /// conversion to long throws; links inserted before it stay, and false is returned.
        /// </summary>
        public async Task<bool> AddFilesToGroup(long? idGroup, long?[] idSounds)
        {
            try
            {
                return  await Task.Run(() =>
                {
                    foreach (long idSound in idSounds)
                    {
                        GroupSound groupSound = new GroupSound() { idGroup = idGroup.Value, idSound = idSound };
                        _Conn.Insert(groupSound);
                    }
                    return true;
                });

            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Returns true when at least one link joins this group and sound.
        /// </summary>
        public async Task<bool> ContainsFileToGroup(long? idGroup, long? idSound)
        {
            try
            {
                return await Task.Run(() =>
                {
                    if (_Conn.Table<GroupSound>().Where(x => x.idGroup == idGroup && x.idSound == idSound).ToList().Count > 0)
                    {
                        return true;
                    }
                    return false;
                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Deletes only the first matching link, so a repeated link leaves the others in place. It
        /// returns false when none exists.
        /// </summary>
        public async Task<bool> RemoveFileToGroup(long? idGroup, long? idSound)
        {
            try
            {
                return await Task.Run(() =>
                {
                    var group_sounds = _Conn.Table<GroupSound>().Where(x => x.idGroup == idGroup && x.idSound == idSound).ToList();
                    if (group_sounds.Count > 0)
                    {
                        _Conn.Delete(group_sounds[0]);
                        return true;
                    }

                    return false;
                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return false;

        }

        /// <summary>
        /// Behaves the same as RemoveFileToGroup; neither variant opens a transaction.
        /// </summary>
        public async Task<bool> RemoveFileToGroupWithoutTransaction(long? idGroup, long? idSound)
        {
            try
            {
                return await Task.Run(() =>
                {
                    var group_sounds = _Conn.Table<GroupSound>().Where(x => x.idGroup == idGroup && x.idSound == idSound).ToList();
                    if (group_sounds.Count > 0)
                    {
                        _Conn.Delete(group_sounds.First());
                        return true;
                    }

                    return false;
                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return false;

        }

        /// <summary>
        /// Merges one import into another. The links of importId are moved to targetImportId inside
        /// a transaction, the folder lists are joined, and the source import row is deleted.
        /// </summary>
        public async Task CombineImport(long importId, long targetImportId)
        {
            try
            {
                await Task.Run(() =>
                {
                    //move sounds first and then update the path of target import
                    var import = _Conn.Table<Import>().Where(x => x.idImport == importId).FirstOrDefault();
                    var targetImport = _Conn.Table<Import>().Where(x => x.idImport == targetImportId).FirstOrDefault();

                    // A TableQuery; it is read while the loop below updates its rows.
                    var importSounds = _Conn.Table<ImportSound>().Where(x => x.idImport == importId);

                    BeginTransaction();

                    foreach (var item in importSounds)
                    {
                        item.idImport = targetImportId;
                         _Conn.Update(item);
                    }
                    CommitTransaction();


                    // The lists are joined with "$$$", target first. For example, "A" and "B" give
                    // "A$$$B", and an empty target gives "$$$B", whose empty piece Split drops
                    // later.
                    targetImport.FolderPath = String.Join("$$$", new string[] { targetImport.FolderPath,import.FolderPath }.ToArray());

                     _Conn.Update(targetImport);

                     // The delete and the FolderPath update run after the commit, outside the
                     // transaction.
                     _Conn.Delete(import);

                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        /// <summary>
        /// Detaches the schema named FROMDB by default. Given dbPath, it uses that value, quoted
        /// with single quotes doubled, as the schema name. Errors are only logged.
        /// </summary>
        void DetachDatabase(string dbPath = "")
        {
            try
            {
                string query = "DETACH Database FROMDB;";
                if(dbPath!= "")
                    query = "DETACH Database '"+ dbPath.Replace("'", "''") + "'";

                _Conn.Execute(query);
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        (bool isOldDBFormat, bool isFixedSplit) IsOldDB(SQLiteConnection conn)
        {
            bool bOldDBFormat = false;
            bool bFixedSplit = false;
            try
            {
                // Reads the column list of sound in the schema FROMDB on the given connection. The
                // first flag is set when an is_cloudpack column exists, the second when an
                // is_split column exists. On error both stay false.
                dynamic info = conn.CreateCommand("PRAGMA FROMDB.table_info(sound)").ExecuteQuery<dynamic>();

                foreach (var item in info)
                {
                    if (item.name == "is_cloudpack")
                        bOldDBFormat = true;
                    if (item.name == "is_split")
                        bFixedSplit = true;
                }
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return (bOldDBFormat, bFixedSplit);
        }

        /// <summary>
        /// Copies every sound row of the database file at dbPath into this one, creates an import
        /// named importName, and links the copied rows to it. It returns (import id, first new
        /// sound id), or (0, 0) when the file has no sound table, holds no rows, or a step fails.
        /// </summary>
        async public Task<(long lastImportId, long lastSoundId)> CreateImportFromDB(string dbPath, string importName)
        {
            try
            {
                return await Task.Run(async () =>
                {

                    // This connection is opened per call and is closed in the finally below on
                    // every path.
                    var db = new SQLiteConnection(dbPath, true);

                    long lastSoundId = 0;
                    try
                    {
                        // Yields the string "ok" or "ko", depending on whether sqlite_master lists
                        // a table named sound.
                        var check = db.CreateCommand("select case when (select exists(SELECT name FROM sqlite_master WHERE type='table' and name='sound'))=1 then 'ok' else 'ko' end").ExecuteQueryScalars<string>();
                        if (check != null && check.FirstOrDefault() == "ko")
                        {
                            return (0, 0);
                        }


                        // The two flags are read but nothing below uses them.
                        var (isOldDBFormat, isFixedSplit) = IsOldDB(db);

                        // Rows are inserted one at a time into _Conn with no transaction. A
                        // failure part-way leaves the rows already copied, and (0, 0) is returned.
                        foreach (Sound soundItem in db.Table<Sound>())
                        {
                            // Clearing the id makes the insert assign a fresh auto-increment id
                            // instead of reusing the source's id.
                            soundItem.id = null;
                            _Conn.Insert(soundItem);

                            // Only the first new id is kept. With auto-increment, later inserts
                            // get larger ids, so "id >= lastSoundId" covers the whole copy.
                            if (lastSoundId == 0 && soundItem.id != null)
                                lastSoundId = (long)soundItem.id;

                        }
                        db.Close();
                        db.Dispose();
                    }
                    catch (System.Exception ex)
                    {
                        Utils.LogWrite(LogEventType.Error, ex.Message);
                        return (0, 0);
                    }
                    finally
                    {
                        db.Dispose();
                    }

                    try
                    {
                        // An empty source leaves lastSoundId at 0, so no import is created and (0,
                        // 0) is returned.
                        if (lastSoundId > 0)
                        {
                            string now = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                            var importID = await this.AddImport(new Import() { ImportName = importName, FolderPath = "", DateAdded = now, DateScanned = now });

                            long lastImportId = (long)importID;
                            // AddImport returns 0 when the insert fails. No import links are
                            // written in that case and the copied rows are deleted again.
                            if (lastImportId > 0)
                            {
                                // The links take ids from lastSoundId, the first copied row. The
                                // tuple returned below uses the same id.
                                await AddImportSoundId(lastImportId.ToString(), lastSoundId.ToString());

                                return (lastImportId, lastSoundId);
                            }
                            // Reached when AddImport gave 0. It deletes every row from lastSoundId
                            // upward, which includes any row inserted after the copy.
                            _Conn.Execute("DELETE FROM sound WHERE id >= ?", lastSoundId);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        Utils.LogWrite(LogEventType.Error, ex.Message);
                    }

                    return (0, 0);
                });
                
           }
            catch(System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return (0, 0);

        }

        public void Reload()
        {

        }

        /// <summary>
        /// Rebuilds v_sound in the database file at dbPath, on a separate connection that using
        /// disposes. It returns true when all six statements run and false after a logged error.
        /// </summary>
        public Task<bool> RebuildIndex(string dbPath)
        {
            return Task.Run(() =>
            {
                try
                {
                    using SQLiteConnection conn = new SQLiteConnection(dbPath, true);
                    

                    // The statement is DROP TABLE, so v_sound has to be a table here. The drop
                    // clears it before it is created again.
                    conn.CreateCommand("DROP TABLE IF EXISTS v_sound").ExecuteNonQuery();
                    conn.CreateCommand(DBUtils.create_v_sound_query).ExecuteNonQuery();
                    // The table is filled from current data before the triggers are created again
                    // below.
                    conn.CreateCommand(DBUtils.insert_vsound_query).ExecuteNonQuery();
                    // Only the insert, update and delete triggers are recreated; the cloudpacks,
                    // imports and groups triggers from Open are not run here.
                    conn.CreateCommand(DBUtils.trigger_insert).ExecuteNonQuery();
                    conn.CreateCommand(DBUtils.trigger_update).ExecuteNonQuery();
                    conn.CreateCommand(DBUtils.trigger_delete).ExecuteNonQuery();

                    return true;

                } catch (System.Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, ex.Message);
                }
                return false;
            });
        }
    }
}
