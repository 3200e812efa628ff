/*
 * Stores and queries a sound library in SQLite through one shared connection that Open creates,
 * and that almost every instance method then reads and writes. Sounds are tied to imports, groups
 * and cloud packs through the join tables imports_sound, groups_sound and cloudpacks_sound, so
 * most removals delete link rows alongside sound rows. Most public methods run their SQL inside
 * Task.Run or Task.FromResult, log any exception message through Utils.LogWrite, and return an
 * empty list, 0, false or "" instead of throwing. Multi-row writes are wrapped in BeginTransaction
 * and CommitTransaction, which do nothing when a transaction is already open or already closed.
 * Search methods take their SQL text from SearchParser or SqlBuilder and run both a page query and
 * a count query.
 */
using Microsoft.EntityFrameworkCore;
using elvezo.Database.Domain.Entities;
using elvezo.Helper;
using elvezo.Model;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Thread = System.Threading.Thread;

using elvezo.Database.Infrastructure;
using elvezo.Database.Services;
using elvezo.Database;

namespace elvezo.Database
{
    public partial class LSDBProvider : IDBProvider
    {
        /// <summary>
        /// Backing field for Instance. It stays null until the first read of Instance creates the
        /// provider. The constructor is public, so other instances with their own connections can
        /// also exist.
        /// </summary>
        static LSDBProvider _Inst = null;

        /// <summary>
        /// The connection that every instance method except RebuildIndex uses, and that
        /// CreateImportFromDB writes its copied rows into. It is null until Open runs, so calls
        /// made earlier fail inside their try blocks, get logged, and fall back to their default
        /// result; Close and RunVacuum test for null themselves.
        /// </summary>
        private SQLite.SQLiteConnection _Conn;
        /// <summary>
        /// Lazily created shared provider. The first caller gets a new instance that has no
        /// connection yet, and Open must still be called on it before any query works.
        /// </summary>
        public static LSDBProvider Instance
        {
            get 
            {
                if (_Inst == null)
                {
                    _Inst = new LSDBProvider();
                }

                return _Inst;
            }
        }

        public DbFactory DBFactory
        {
            get 
            {
                return null;
            }
        }

        public LSDBProvider()
        {
        }

        /// <summary>
        /// Must run before any other method. It creates the entity tables, then the view and
        /// trigger SQL from DBUtils, then a series of upgrade steps. The table, view and trigger
        /// steps let exceptions reach the caller, while each upgrade step has its own empty catch,
        /// so one failing step does not stop the steps after it.
        /// </summary>
        public void Open(string connectionString)
        {
            _Conn = new SQLite.SQLiteConnection(connectionString);
            if (_Conn == null) { return; }

            try
            {
                // These tables are created before the DBUtils statements below, because that view
                // and trigger SQL runs against them. AutoIncPK makes each integer primary key
                // autoincrement, and Insert relies on that to assign new ids.
                _Conn.CreateTable<Sound>(SQLite.CreateFlags.AutoIncPK);
                _Conn.CreateTable<Group>(SQLite.CreateFlags.AutoIncPK);
                _Conn.CreateTable<Import>(SQLite.CreateFlags.AutoIncPK);
                _Conn.CreateTable<CloudPack>(SQLite.CreateFlags.AutoIncPK);
                _Conn.CreateTable<ImportSound>(SQLite.CreateFlags.AutoIncPK);
                _Conn.CreateTable<GroupSound>(SQLite.CreateFlags.AutoIncPK);
                _Conn.CreateTable<CloudPackSound>(SQLite.CreateFlags.AutoIncPK);
            }
            catch { throw; }


            // The Execute results are kept in result but never read. A failure in any of these
            // statements leaves Open through the outer call, unlike the guarded steps that follow.
            string sql = DBUtils.create_v_sound_query;
            int result = _Conn.Execute(sql);

            sql = DBUtils.trigger_delete;
            result = _Conn.Execute(sql);
            sql = DBUtils.trigger_insert;
            result = _Conn.Execute(sql);
            sql = DBUtils.trigger_update;
            result = _Conn.Execute(sql);
            sql = DBUtils.trigger_cloudpacks;
            result = _Conn.Execute(sql);
            sql = DBUtils.trigger_imports;
            result = _Conn.Execute(sql);
            sql = DBUtils.trigger_groups;
            result = _Conn.Execute(sql);

            try
            {
                // Adds DateScanned to imports tables that lack it. When the column already exists,
                // SQLite rejects the duplicate column, and the empty catch lets Open carry on.
                sql = "ALTER TABLE imports ADD COLUMN DateScanned DATE;";
                result = _Conn.Execute(sql);
            }
            catch
            {
            }
            try
            {
                // Runs after the ALTER so the column exists. An import whose DateScanned is NULL
                // or '' takes its DateAdded value, so a row with DateAdded X and no scan date ends
                // up with both set to X.
                sql = "UPDATE imports SET DateScanned=DateAdded WHERE DateScanned IS NULL OR DateScanned = '';";
                result = _Conn.Execute(sql);
            }
            catch
            {
            }
            try
            {
                // Removes a table named split if one is present. IF EXISTS makes this a no-op on
                // databases without it.
                sql = "Drop Table IF EXISTS split";
                result = _Conn.Execute(sql);
            }
            catch
            {
            }
            try
            {
                // Rows flagged is_split = -2 are deleted at every open. The missing-file and
                // duplicate scans below also leave this value out of their queries.
                sql = "DELETE FROM sound WHERE is_split=-2";
                result = _Conn.Execute(sql);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Safe to call before Open because of the null check. _Conn keeps its reference after
        /// closing.
        /// </summary>
        public void Close()
        {
            if (_Conn != null)
            {
                _Conn.Close();
            }
        }

        /// <summary>
        /// Does nothing when a transaction is already open, so a nested caller joins the outer
        /// transaction rather than starting a new one. Errors, including a null _Conn before Open,
        /// are only logged.
        /// </summary>
        public void BeginTransaction()
        {
            try
            {
                if (_Conn.IsInTransaction) { return; }
                _Conn.BeginTransaction();
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        /// <summary>
        /// Does nothing when no transaction is open. If the commit throws, the transaction is
        /// rolled back and the error is only logged, so the caller cannot tell that the work was
        /// lost. Because BeginTransaction does not nest, whichever caller reaches CommitTransaction
        /// first commits everything done so far.
        /// </summary>
        public void CommitTransaction()
        {
            try
            {
                if (!_Conn.IsInTransaction) { return; }
                _Conn.Commit();
            }
            catch (System.Exception ex)
            {
                _Conn.Rollback();
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        /// <summary>
        /// Deletes every sound with a nonzero is_cloudpack, then every cloudpacks_sound link, then
        /// every cloudpacks row. This removes all cloud pack data, not only unlinked rows. The
        /// statements run one after another with no transaction, so a failure partway through keeps
        /// the earlier deletes.
        /// </summary>
        public async Task CleanUpOrphansAsync()
        {
            try
            {
                string sql = "DELETE FROM sound WHERE is_cloudpack <> 0;" +
                    "DELETE FROM cloudpacks_sound;" +
                    "DELETE FROM cloudpacks";
                await Task.Run(() =>
                {
                    // Splitting on ';' hands each DELETE to its own Execute call. The whitespace
                    // test skips any blank piece the split produces.
                    foreach (string statement in sql.Split(';'))
                    {
                        if (!string.IsNullOrWhiteSpace(statement)) { _Conn.Execute(statement); }
                    }
                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        /// <summary>
        /// Static counterpart of the instance method for a caller-supplied connection, used by the
        /// static ClearAllLocalRecords. It follows the same rules: it returns at once if a
        /// transaction is open, and it only logs a failure.
        /// </summary>
        public static void BeginTransaction(SQLite.SQLiteConnection conn)
        {
            try
            {
                if (conn.IsInTransaction) { return; }
                conn.BeginTransaction();
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        /// <summary>
        /// Static counterpart of CommitTransaction. It does nothing without an open transaction,
        /// and on a failed commit it rolls back and logs instead of throwing.
        /// </summary>
        public static void CommitTransaction(SQLite.SQLiteConnection conn)
        {
            try
            {
                if (!conn.IsInTransaction) { return; }
                conn.Commit();
            }
            catch (System.Exception ex)
            {
                conn.Rollback();
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        /// <summary>
        /// Task.FromResult receives an already built list, so the query runs synchronously on the
        /// calling thread before the await. The same holds for every method below that uses
        /// FromResult.
        /// </summary>
        public async Task<IList<Import>> OnGetImportAllAsync()
        {
            try
            {
                return await Task<IList<Import>>.FromResult(_Conn.Table<Import>().ToList());
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return new List<Import>();
        }

        /// <summary>
        /// Returns only the link rows of one import. An unknown importId gives an empty list rather
        /// than an error.
        /// </summary>
        public async Task<IList<ImportSound>> OnGetImportAllSoundAsync(long importId)
        {
            try
            {
                return await Task<IList<ImportSound>>.FromResult(_Conn.Table<ImportSound>().Where(x => x.idImport == importId).ToList());
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return new List<ImportSound>();
        }

        public async Task<IList<elvezo.Database.Domain.Entities.Sound>> OnGetAllSoundInImport(long importId)
        {
            try
            {
                // Fills in values for incomplete rows while reading. An empty or NULL bit_depth,
                // channels, sample_rate or sync_point reads as 0, and rating reads as 3, so a row
                // stored with rating '' loads with rating 3. timecode, is_edited, is_split and
                // is_cloudpack use ifnull 0, and colorcode comes from the groups row whose
                // groupname equals the sound's [group]. SQLite reads nolock after sound as a table
                // alias. The same column list is reused by the scans and clears below.
                string sql = "SELECT id,path,filename,description,length,case when bit_depth='' or bit_depth is null then 0 else bit_depth end as bit_depth,case when channels='' or channels is null then 0 else channels end as channels,date_added,case when sample_rate='' or sample_rate is null then 0 else sample_rate end as sample_rate,type,cd_title, artist, coding_history, original_date, originator_ref, originator,ifnull(timecode,0) as timecode,subcategory, category, comments, episode, frame_rate, [group], library, location, project_name,case when rating='' or rating is null then 3 else rating end as rating, tape, scene,case when sync_point='' or sync_point is null then 0 else sync_point end as sync_point, take,track_title, composer, designer, publisher, folder, genre,keywords,copyright,recordist,manufacturer,notes,microphone,directory, origination_time,unique_id,bpm,mood,short_id,cue_number,style,markers,ifnull(is_edited,0) as is_edited,ifnull(is_split,0) as is_split, ifnull(is_cloudpack, 0) as is_cloudpack,user1,user2,user3,user4,user5,user6,user7,user8,dummy,(select color from groups where groupname=[group]) as colorcode FROM sound nolock WHERE id in (select idSound from imports_sound where idImport=" + importId + ")";

                return await Task<IList<elvezo.Database.Domain.Entities.Sound>>.FromResult(_Conn.Query<elvezo.Database.Domain.Entities.Sound>(sql).ToList());
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return new List<elvezo.Database.Domain.Entities.Sound>();
        }

        /// <summary>
        /// Unlike the overload above, this returns link rows for every import at once.
        /// </summary>
        public async Task<IList<ImportSound>> OnGetImportAllSoundAsync()
        {
            try
            {
                return await Task<IList<ImportSound>>.FromResult(_Conn.Table<ImportSound>().ToList());
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return new List<ImportSound>();
        }

        /// <summary>
        /// Loads every cloud pack row into memory. It returns an empty list on error.
        /// </summary>
        public async Task<IList<CloudPack>> OnGetCloudPackAllAsync()
        {
            try
            {
                return await Task<IList<CloudPack>>.FromResult(_Conn.Table<CloudPack>().ToList());
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return new List<CloudPack>();
        }

        /// <summary>
        /// Returns the first pack with that id, or null when none matches or the query fails, so
        /// callers must check for null.
        /// </summary>
        public async Task<CloudPack> OnGetCloudPackAsync(long Id)
        {
            try
            {
                return await Task<CloudPack>.FromResult(_Conn.Table<CloudPack>().Where(x => x.idCloudPack == Id).FirstOrDefault());
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Every cloudpacks_sound link row, unfiltered.
        /// </summary>
        public async Task<IList<CloudPackSound>> OnGetCloudPackAllSoundAsync()
        {
            try
            {
                return await Task<IList<CloudPackSound>>.FromResult(_Conn.Table<CloudPackSound>().ToList());
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return new List<CloudPackSound>();
        }
        /// <summary>
        /// Every groups row, loaded eagerly on the calling thread.
        /// </summary>
        public async Task<IList<Group>> OnGetGroupAllAsync()
        {
            try
            {
                return await Task<IList<Group>>.FromResult(_Conn.Table<Group>().ToList());
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return new List<Group>();
        }
        /// <summary>
        /// Every groups_sound link row. ReadGroupSound and GetGroupsForSound give the filtered
        /// views.
        /// </summary>
        public async Task<IList<GroupSound>> OnGetGroupAllSoundAsync()
        {
            try
            {
                return await Task<IList<GroupSound>>.FromResult(_Conn.Table<GroupSound>().ToList());
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return new List<GroupSound>();
        }        

        /// <summary>
        /// Returns true only when the sound table has no rows. On an error it returns false, so a
        /// failed check reads as "not empty".
        /// </summary>
        public async Task<bool> IsDBEmpty()
        {
            try
            {
                return await Task<bool>.Run(() =>
                    {
                        return (!_Conn.Table<Sound>().Any());
                    }
                );
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Counts rows in v_sound rather than sound. The result therefore follows what the DBUtils
        /// triggers and RebuildIndex have written there, and it is 0 on error.
        /// </summary>
        public async Task<long> OnGetTotalCount()
        {
            try
            {
                return await Task<long>.Run(() =>
                    {
                        string sql = "SELECT count(rowid) FROM v_sound";
                        return _Conn.ExecuteScalar<long>(sql);
                    }
                );
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return 0;
        }

        /// <summary>
        /// SearchParser.BuildQuery returns a page query and a count query, and both run on a worker
        /// thread. maxRecords is cast to int without a range check, so values above int.MaxValue
        /// wrap: 4294967297 becomes 1.
        /// </summary>
        public async Task<(IList<elvezo.Database.Domain.Entities.Sound>, long)> OnGetFTSSoundAsync(KeyValuePair<string, string>[] searchFieldValuePairs, KeyValuePair<string, SearchModel>[] extraFieldValuePairs, long maxRecords)
        {
            try
            {
                var res = await Task<(List<elvezo.Database.Domain.Entities.Sound>, long)>.Run(() =>
                {
                    (string query, string total) = SearchParser.BuildQuery(searchFieldValuePairs, extraFieldValuePairs, (int)maxRecords);
                    List<elvezo.Database.Domain.Entities.Sound> recs = _Conn.Query<elvezo.Database.Domain.Entities.Sound>(query);
                    long totalRecs = _Conn.ExecuteScalar<long>(total);
                    return (recs, totalRecs);
                }
                );

                return (res.Item1, res.Item2);
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return (new List<elvezo.Database.Domain.Entities.Sound>(), 0);
        }

        /// <summary>
        /// Runs synchronously. Query builds a full list, and AsQueryable only wraps that list, so
        /// any further LINQ on the result filters in memory and does not reach SQLite.
        /// </summary>
        public (IQueryable<elvezo.Database.Domain.Entities.Sound>, long) OnGetFTSSoundAsyncEx2(KeyValuePair<string, string>[] searchFieldValuePairs, KeyValuePair<string, SearchModel>[] extraFieldValuePairs, long maxRecords, bool isFTS = true)
        {
            try
            {
                (string query, string total) = SqlBuilder.CreateQuery(searchFieldValuePairs, extraFieldValuePairs, (int)maxRecords, isFTS);
                IQueryable<elvezo.Database.Domain.Entities.Sound> res = _Conn.Query<elvezo.Database.Domain.Entities.Sound>(query).AsQueryable();
                long total_count = _Conn.ExecuteScalar<long>(total);
                return (res, total_count);
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return (new List<elvezo.Database.Domain.Entities.Sound>().AsQueryable(), 0);
        }

        /// <summary>
        /// Only the page query runs. The count SQL from CreateQuery is discarded, and isFTS is left
        /// at CreateQuery's own default.
        /// </summary>
        public async Task<IList<elvezo.Database.Domain.Entities.Sound>> OnGetFTSSoundAsyncEx(KeyValuePair<string, string>[] searchFieldValuePairs, KeyValuePair<string, SearchModel>[] extraFieldValuePairs, long maxRecords)
        {
            try
            {
                (string query, string total) = SqlBuilder.CreateQuery(searchFieldValuePairs, extraFieldValuePairs, (int)maxRecords);
                return await Task<IList<elvezo.Database.Domain.Entities.Sound>>.FromResult(_Conn.Query<elvezo.Database.Domain.Entities.Sound>(query));
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return new List<elvezo.Database.Domain.Entities.Sound>();
        }

        /// <summary>
        /// Does the same work as OnGetFTSSoundAsync, but builds the SQL with SqlBuilder.CreateQuery
        /// and passes isFTS through. It returns the rows and the count from the second query, or an
        /// empty list and 0 on error.
        /// </summary>
        public async Task<(IList<elvezo.Database.Domain.Entities.Sound>, long)> OnGetSoundAsync(KeyValuePair<string, string>[] searchFieldValuePairs, KeyValuePair<string, SearchModel>[] extraFieldValuePairs, long maxRecords, bool isFTS = true)
        {
            try
            {
                var res = await Task<(List<elvezo.Database.Domain.Entities.Sound>, long)>.Run(() =>
                {
                    (string query, string total) = SqlBuilder.CreateQuery(searchFieldValuePairs, extraFieldValuePairs, (int)maxRecords, isFTS);
                    return (_Conn.Query<elvezo.Database.Domain.Entities.Sound>(query), _Conn.ExecuteScalar<long>(total));
                });

                return (res.Item1, res.Item2);
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return (new List<elvezo.Database.Domain.Entities.Sound>(), 0);
        }

        /// <summary>
        /// Has the same body as OnGetFTSSoundAsyncEx2; the only difference is that isFTS has no
        /// default here, so callers must state it.
        /// </summary>
        public (IQueryable<elvezo.Database.Domain.Entities.Sound>, long) OnGetSoundAsyncEx2(KeyValuePair<string, string>[] searchFieldValuePairs, KeyValuePair<string, SearchModel>[] extraFieldValuePairs, long maxRecords, bool isFTS)
        {
            try
            {
                (string query, string total) = SqlBuilder.CreateQuery(searchFieldValuePairs, extraFieldValuePairs, (int)maxRecords, isFTS);
                IQueryable<elvezo.Database.Domain.Entities.Sound> res = _Conn.Query<elvezo.Database.Domain.Entities.Sound>(query).AsQueryable();
                long total_count = _Conn.ExecuteScalar<long>(total);
                return (res, total_count);
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return (new List<elvezo.Database.Domain.Entities.Sound>().AsQueryable(), 0);
        }

        /// <summary>
        /// Has the same steps as OnGetFTSSoundAsyncEx: the page query runs and the count query is
        /// dropped.
        /// </summary>
        public async Task<IList<elvezo.Database.Domain.Entities.Sound>> OnGetSoundAsyncEx(KeyValuePair<string, string>[] searchFieldValuePairs, KeyValuePair<string, SearchModel>[] extraFieldValuePairs, long maxRecords)
        {
            try
            {
                (string query, string total) = SqlBuilder.CreateQuery(searchFieldValuePairs, extraFieldValuePairs, (int)maxRecords);
                return await Task<IList<elvezo.Database.Domain.Entities.Sound>>.FromResult(_Conn.Query<elvezo.Database.Domain.Entities.Sound>(query));
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return new List<elvezo.Database.Domain.Entities.Sound>();
        }

        /// <summary>
        /// Matches only is_edited equal to 1. A NULL is_edited fails the SQL comparison, so such
        /// rows are not returned.
        /// </summary>
        public async Task<IList<elvezo.Database.Domain.Entities.Sound>> OnGetEditedRecordsAsync()
        {
            try
            {
                var query = _Conn.Table<elvezo.Database.Domain.Entities.Sound>()
                    .Where(x => x.is_edited == 1)
                    .ToList();

                return await Task<IList<elvezo.Database.Domain.Entities.Sound>>.FromResult(query);
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return new List<elvezo.Database.Domain.Entities.Sound>();
        }

        /// <summary>
        /// No ordering is applied, so which rows fill the maxRecords limit follows SQLite's scan
        /// order. The int cast wraps large values in the same way as the search methods.
        /// </summary>
        public async Task<IList<elvezo.Database.Domain.Entities.Sound>> OnGetSoundAllAsync(long maxRecords)
        {
            try
            {
                return await Task<IList<elvezo.Database.Domain.Entities.Sound>>.FromResult(_Conn.Table<elvezo.Database.Domain.Entities.Sound>().Take(((int)maxRecords)).ToList());
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return new List<elvezo.Database.Domain.Entities.Sound>();
        }

        /// <summary>
        /// Returns each stored sound whose id appears in ids, once per row even when ids repeats a
        /// value. An empty array yields an empty list.
        /// </summary>
        public async Task<IList<elvezo.Database.Domain.Entities.Sound>> OnGetSoundFromIdsAsync(long[] ids)
        {
            try
            {
                return await Task<List<elvezo.Database.Domain.Entities.Sound>>.Run(() =>
                {
                    return _Conn.Table<elvezo.Database.Domain.Entities.Sound>().Where(x => x.id != null && ids.Contains((long)x.id)).ToList();
                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return new List<elvezo.Database.Domain.Entities.Sound>();
        }

        /// <summary>
        /// Despite the parameter name, ids is a single lower bound. Every sound with id at or above
        /// it is returned, and maxRecords of 0 means no limit. For example, ids 100 with maxRecords
        /// 50 gives at most 50 rows whose ids are 100 or more.
        /// </summary>
        public async Task<IList<elvezo.Database.Domain.Entities.Sound>> OnGetSoundFromIdsAsync(long ids, int maxRecords = 0)
        {
            try
            {
                if(maxRecords == 0)
                    return await Task<IList<elvezo.Database.Domain.Entities.Sound>>.FromResult(_Conn.Table<elvezo.Database.Domain.Entities.Sound>().Where(x => x.id >= ids).ToList());
                else
                    return await Task<IList<elvezo.Database.Domain.Entities.Sound>>.FromResult(_Conn.Table<elvezo.Database.Domain.Entities.Sound>().Where(x => x.id >= ids).Take(maxRecords).ToList());
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return new List<elvezo.Database.Domain.Entities.Sound>();
        }

        /// <summary>
        /// Updates the groups row by its primary key. A group that was never inserted matches no
        /// row and changes nothing.
        /// </summary>
        public async Task OnUpdateGroup(Group group)
        {
            try
            {
                await Task.Run(() =>
                {
                    _Conn.Update(group);

                    return Task.CompletedTask;
                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        /// <summary>
        /// A group with a null idGroup has never been stored, so it is skipped. Only the groups row
        /// is deleted by this method.
        /// </summary>
        public async Task OnRemoveGroup(Group group)
        {
            try
            {
                await Task.Run(() =>
                {
                    if (group.idGroup != null) { _Conn.Delete(group); }
                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        /// <summary>
        /// Insert writes the new autoincrement key back into group.idGroup, so the caller can use
        /// it after the await.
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
        /// Clearing idImport first makes SQLite assign a fresh key, which Insert writes back into
        /// the object. The method returns that key, or 0 when none was set or the insert failed;
        /// CreateImportFromDB treats 0 as failure.
        /// </summary>
        public async Task<long> AddImport(Import import)
        {
            try
            {
                return await Task<long>.Run(() =>
                {
                    import.idImport = null;
                    _Conn.Insert(import);
                    if (import.idImport != null)
                    {
                        if (import.idImport != null)
                        {
                            return (long)import.idImport;
                        }
                    }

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
        /// Links every sound whose id is at or above maxId to the import in one INSERT ... SELECT.
        /// The string arguments are bound as parameters, and because id is an integer column they
        /// compare as numbers. For example, CreateImportFromDB passes the first id of a freshly
        /// copied batch, so the whole batch joins the new import.
        /// </summary>
        public async Task AddImportSoundId(string importId, string maxId)
        {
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
        /// Links sounds to an import by exact path match, in batches of up to 500 paths per
        /// statement; 1200 paths run as statements of 500, 500 and 200. A path shared by several
        /// sound rows links all of them. OR IGNORE skips any row that a table constraint would
        /// reject instead of failing the batch. An empty path list runs no SQL.
        /// </summary>
        public async Task AddImportSoundIdsByPaths(long importId, IEnumerable<string> filePaths)
        {
            try
            {
                await Task.Run(() =>
                {
                    var paths = filePaths.ToList();
                    const int chunkSize = 500;

                    for (int i = 0; i < paths.Count; i += chunkSize)
                    {
                        var chunk = paths.Skip(i).Take(chunkSize).ToList();
                        // Escape single quotes for SQL
                        string inClause = string.Join(",", chunk.Select(p => "'" + p.Replace("'", "''") + "'"));
                        string sql = $"INSERT OR IGNORE INTO imports_sound(idImport, idSound) SELECT {importId}, id FROM sound WHERE path IN ({inClause})";
                        _Conn.Execute(sql);
                    }
                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        /// <summary>
        /// Inserts one link row, with no duplicate check.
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

        /// <summary>
        /// The groups counterpart of AddImportSoundId: each sound with id at or above maxId is
        /// linked to groupId in a single statement.
        /// </summary>
        public async Task AddGroupSoundId(string groupId, string maxId)
        {
            try
            {
                string sql = "INSERT INTO groups_sound(idGroup,idSound) SELECT ?, id FROM sound WHERE id >= ?";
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
        /// Removes every sound that has no cloudpacks_sound link, then those sounds' group links,
        /// then every imports_sound row and every imports row. Cloud pack sounds, their links and
        /// all groups stay. The rows are read with the normalizing SELECT used elsewhere, and the
        /// deletes run inside one transaction on the given connection.
        /// </summary>
        public static async Task ClearAllLocalRecords(SQLite.SQLiteConnection conn)
        {
            try
            {
                await Task.Run(() =>
                {
                    List<Sound> allSounds = conn.Query<Sound>("SELECT id,path,filename,description,length,case when bit_depth='' or bit_depth is null then 0 else bit_depth end as bit_depth,case when channels='' or channels is null then 0 else channels end as channels,date_added,case when sample_rate='' or sample_rate is null then 0 else sample_rate end as sample_rate,type,cd_title, artist, coding_history, original_date, originator_ref, originator,ifnull(timecode,0) as timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name,case when rating='' or rating is null then 3 else rating end as rating, tape, scene,case when sync_point='' or sync_point is null then 0 else sync_point end as sync_point, take, track_title, composer, designer, publisher, folder, genre,keywords,copyright,recordist,manufacturer,notes,microphone,directory, origination_time,unique_id,bpm,mood,short_id,cue_number,style,markers,ifnull(is_edited,0) as is_edited,ifnull(is_split,0) as is_split, ifnull(is_cloudpack, 0) as is_cloudpack,user1,user2,user3,user4,user5,user6,user7,user8,dummy,(select color from groups where groupname=[group]) as colorcode  FROM sound nolock Where id Not In (Select idSound From cloudpacks_sound);"
                    );

                    // The transaction starts after the read, so only the deletes and the commit
                    // form one unit.
                    LSDBProvider.BeginTransaction(conn);

                    foreach (Sound soundItem in allSounds)
                    {
                        conn.Delete(soundItem);
                    }

                    // When groups_sound is empty, the Any check skips the per-sound link search
                    // altogether.
                    var tableGroup = conn.Table<GroupSound>();

                    if (tableGroup.Any())
                    {
                        foreach (Sound soundItem in allSounds)
                        {
                            List<GroupSound> filtGroups = (from x in tableGroup.ToList().Where(x => x.idSound == soundItem.id) select x).ToList<GroupSound>();
                            if (filtGroups.Count > 0)
                            {
                                foreach (GroupSound g in filtGroups)
                                {
                                    conn.Delete(g);
                                }
                            }
                        }
                    }

                    // This clears all import links, not only those of the deleted sounds, so cloud
                    // pack sounds lose their import links too.
                    foreach (ImportSound impsound in conn.Table<ImportSound>().ToList())
                    {
                        conn.Delete(impsound);
                    }

                    foreach (Import import in conn.Table<Import>().ToList())
                    {
                        conn.Delete(import);
                    }

                    LSDBProvider.CommitTransaction(conn);
                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        /// <summary>
        /// Does the same steps as the static overload, but on _Conn and with the instance
        /// transaction helpers.
        /// </summary>
        public async Task ClearAllLocalRecords()
        {
            try
            {
                await Task.Run(() =>
                {
                    List<Sound> allSounds = _Conn.Query<Sound>("SELECT id,path,filename,description,length,case when bit_depth='' or bit_depth is null then 0 else bit_depth end as bit_depth,case when channels='' or channels is null then 0 else channels end as channels,date_added,case when sample_rate='' or sample_rate is null then 0 else sample_rate end as sample_rate,type,cd_title, artist, coding_history, original_date, originator_ref, originator,ifnull(timecode,0) as timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name,case when rating='' or rating is null then 3 else rating end as rating, tape, scene,case when sync_point='' or sync_point is null then 0 else sync_point end as sync_point, take, track_title, composer, designer, publisher, folder, genre,keywords,copyright,recordist,manufacturer,notes,microphone,directory, origination_time,unique_id,bpm,mood,short_id,cue_number,style,markers,ifnull(is_edited,0) as is_edited,ifnull(is_split,0) as is_split, ifnull(is_cloudpack, 0) as is_cloudpack,user1,user2,user3,user4,user5,user6,user7,user8,dummy,(select color from groups where groupname=[group]) as colorcode  FROM sound nolock Where id Not In (Select idSound From cloudpacks_sound);"
                    );

                    this.BeginTransaction();

                    foreach (Sound soundItem in allSounds)
                    {
                        _Conn.Delete(soundItem);
                    }

                    var tableGroup = _Conn.Table<GroupSound>();

                    if (tableGroup.Any())
                    {
                        foreach (Sound soundItem in allSounds)
                        {
                            List<GroupSound> filtGroups = (from x in tableGroup.ToList().Where(x => x.idSound == soundItem.id) select x).ToList<GroupSound>();
                            if (filtGroups.Count > 0)
                            {
                                foreach (GroupSound g in filtGroups)
                                {
                                    _Conn.Delete(g);
                                }
                            }
                        }
                    }

                    foreach (ImportSound impsound in _Conn.Table<ImportSound>().ToList())
                    {
                        _Conn.Delete(impsound);
                    }

                    foreach (Import import in _Conn.Table<Import>().ToList())
                    {
                        _Conn.Delete(import);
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
        /// Only the imports row is deleted. Its imports_sound links and the sounds themselves stay;
        /// an unknown id does nothing.
        /// </summary>
        public async Task RemoveImport(long importId)
        {
            try
            {
                await Task.Run(()=>
                {
                    Import import = _Conn.Table<Import>().Where(x => x.idImport == importId).FirstOrDefault();
                    if (import != null)
                    {
                        _Conn.Delete(import);
                    }
                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        /// <summary>
        /// Collects the ids of sounds whose file is missing on disk. It skips rows with is_split
        /// -2, rows whose folder or path Encryption.IsEncrypt reports as encrypted, and rows whose
        /// resolved path begins with "http". On macOS the stored path column replaces the
        /// funcGetFullPath result, although the function is still called. File.Exists gives false
        /// for an empty or invalid path instead of throwing. A null resolved path makes StartsWith
        /// throw, which ends the whole scan with an empty result.
        /// </summary>
        public async Task<List<long>> GetMissingFileIds(Func<Sound, string> funcGetFullPath, Action<long, long, long> progressAction)
        {
            try
            {
                return await Task<List<long>>.Run(() =>
                {
                    var missingSoundIds = new List<long>();
                    var query = _Conn.Query<elvezo.Database.Domain.Entities.Sound>("SELECT id,path,filename,description,length,case when bit_depth='' or bit_depth is null then 0 else bit_depth end as bit_depth,case when channels='' or channels is null then 0 else channels end as channels,date_added,case when sample_rate='' or sample_rate is null then 0 else sample_rate end as sample_rate,type,cd_title, artist, coding_history, original_date, originator_ref, originator,ifnull(timecode,0) as timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name,case when rating='' or rating is null then 3 else rating end as rating, tape, scene,case when sync_point='' or sync_point is null then 0 else sync_point end as sync_point, take, track_title, composer, designer, publisher, folder, genre,keywords,copyright,recordist,manufacturer,notes,microphone,directory, origination_time,unique_id,bpm,mood,short_id,cue_number,style,markers,ifnull(is_edited,0) as is_edited,ifnull(is_split,0) as is_split, ifnull(is_cloudpack, 0) as is_cloudpack,user1,user2,user3,user4,user5,user6,user7,user8,dummy,(select color from groups where groupname=[group]) as colorcode  FROM sound nolock Where is_split != -2;").ToList();

                    int count = query.Count;
                    int i = 0;
                    foreach (var sound in query)
                    {
                        var file_path = funcGetFullPath(sound);
                        if(Utils.IsMacOS())
                        {
                            file_path = sound.path;
                        }

                        if (Encryption.IsEncrypt(sound.folder) || Encryption.IsEncrypt(sound.path) || file_path.StartsWith("http"))
                        {
                            continue;
                        }

                        if (!File.Exists(file_path))
                        {
                            if (sound.id != null)
                            {
                                missingSoundIds.Add((long)sound.id);
                            }
                        }

                        // Reports progress as (total, checked, missing so far) at i = 0, 25, 50
                        // and so on. With 60 rows it fires at 0, 25 and 50 and never at 60, so the
                        // returned list is the final state. Skipped rows reach continue before
                        // i++, so i counts only checked rows and can end below count.
                        if (i % 25 == 0)
                        {
                            progressAction?.Invoke(count, i, missingSoundIds.Count);
                        }
                        i++;
                    }
                    return missingSoundIds;
                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return new List<long>();
        }

        /// <summary>
        /// Applies the same checks as GetMissingFileIds, restricted to sounds linked to importId.
        /// There is no macOS override here: the path always comes from funcGetFullPath.
        /// </summary>
        public async Task<List<long>> GetMissingFileIdsInImport(long importId, Func<Sound, string> funcGetFullPath, Action<long,long,long> progressAction)
        {
            try
            {
                return await Task<List<long>>.Run(() =>
                {
                    var missingSoundIds = new List<long>();

                    var query = _Conn.Query<elvezo.Database.Domain.Entities.Sound>("SELECT id,path,filename,description,length,case when bit_depth='' or bit_depth is null then 0 else bit_depth end as bit_depth,case when channels='' or channels is null then 0 else channels end as channels,date_added,case when sample_rate='' or sample_rate is null then 0 else sample_rate end as sample_rate,type,cd_title, artist, coding_history, original_date, originator_ref, originator,ifnull(timecode,0) as timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name,case when rating='' or rating is null then 3 else rating end as rating, tape, scene,case when sync_point='' or sync_point is null then 0 else sync_point end as sync_point, take, track_title, composer, designer, publisher, folder, genre,keywords,copyright,recordist,manufacturer,notes,microphone,directory, origination_time,unique_id,bpm,mood,short_id,cue_number,style,markers,ifnull(is_edited,0) as is_edited,ifnull(is_split,0) as is_split, ifnull(is_cloudpack, 0) as is_cloudpack,user1,user2,user3,user4,user5,user6,user7,user8,dummy,(select color from groups where groupname=[group]) as colorcode  FROM sound nolock Where is_split!=-2 AND id In (Select idSound From imports_sound Where idImport=" + importId + ");").ToList();

                    int count = query.Count;
                    int i = 0;
                    foreach (var sound in query)
                    {
                        var file_path = funcGetFullPath(sound);

                        if (Encryption.IsEncrypt(sound.folder) || Encryption.IsEncrypt(sound.path) || file_path.StartsWith("http"))
                        {
                            continue;
                        }

                        if (!File.Exists(file_path))
                        {
                            if (sound.id != null)
                            {
                                missingSoundIds.Add((long)sound.id);
                            }
                        }

                        if (i % 25 == 0)
                        {
                            progressAction?.Invoke(count, i, missingSoundIds.Count);
                        }
                        i++;
                    }
                    return missingSoundIds;
                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return new List<long>();
        }

        /// <summary>
        /// Reports every sound whose resolved path was already seen earlier in the scan, using an
        /// ordinal, case-sensitive HashSet. If rows 5, 9 and 12 resolve to the same path, 9 and 12
        /// are returned and 5 is kept. The query has no ORDER BY, so which row counts as first
        /// follows SQLite's return order. Skipped rows never enter the set.
        /// </summary>
        public async Task<List<long>> GetDuplicateFileIds(Func<Sound, string> funcGetFullPath, Action<long, long, long> progressAction)
        {
            try
            {
                return await Task<List<long>>.Run(() =>
                {
                    var pathHash = new HashSet<string>();
                    var duplicateSoundIds = new List<long>();
                    var query = _Conn.Query<elvezo.Database.Domain.Entities.Sound>("SELECT id,path,filename,description,length,case when bit_depth='' or bit_depth is null then 0 else bit_depth end as bit_depth,case when channels='' or channels is null then 0 else channels end as channels,date_added,case when sample_rate='' or sample_rate is null then 0 else sample_rate end as sample_rate,type,cd_title, artist, coding_history, original_date, originator_ref, originator,ifnull(timecode,0) as timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name,case when rating='' or rating is null then 3 else rating end as rating, tape, scene,case when sync_point='' or sync_point is null then 0 else sync_point end as sync_point, take, track_title, composer, designer, publisher, folder, genre,keywords,copyright,recordist,manufacturer,notes,microphone,directory, origination_time,unique_id,bpm,mood,short_id,cue_number,style,markers,ifnull(is_edited,0) as is_edited,ifnull(is_split,0) as is_split, ifnull(is_cloudpack, 0) as is_cloudpack,user1,user2,user3,user4,user5,user6,user7,user8,dummy,(select color from groups where groupname=[group]) as colorcode  FROM sound nolock Where is_split!=-2 ;").ToList();

                    int count = query.Count;
                    int i = 0;
                    foreach (var sound in query)
                    {
                        var fullpath = funcGetFullPath(sound);

                        if (Encryption.IsEncrypt(sound.folder) || Encryption.IsEncrypt(sound.path) || fullpath.StartsWith("http"))
                        {
                            continue;
                        }

                        if (pathHash.Contains(fullpath))
                        {
                            if (sound.id != null)
                            {
                                duplicateSoundIds.Add((long)sound.id);
                            }
                        }
                        else
                        {
                            pathHash.Add(fullpath);
                        }
                        // Progress fires on the same 25-row cadence as the missing-file scan, with
                        // the duplicate count as the third value.
                        if (i % 25 == 0)
                        {
                            progressAction?.Invoke(count, i, duplicateSoundIds.Count);
                        }
                        i++;
                    }
                    return duplicateSoundIds;
                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return new List<long>();
        }

        /// <summary>
        /// Finds duplicates only among sounds linked to importId. A path that also appears in other
        /// imports is not counted unless it repeats inside this one.
        /// </summary>
        public async Task<List<long>> GetDuplicateFileIdsInImport(long importId, Func<Sound, string> funcGetFullPath, Action<long, long, long> progressAction)
        {
            try
            {
                return await Task<List<long>>.Run(() =>
                {
                    var pathHash = new HashSet<string>();
                    var duplicateSoundIds = new List<long>();
                    var query = _Conn.Query<elvezo.Database.Domain.Entities.Sound>("SELECT id,path,filename,description,length,case when bit_depth='' or bit_depth is null then 0 else bit_depth end as bit_depth,case when channels='' or channels is null then 0 else channels end as channels,date_added,case when sample_rate='' or sample_rate is null then 0 else sample_rate end as sample_rate,type,cd_title, artist, coding_history, original_date, originator_ref, originator,ifnull(timecode,0) as timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name,case when rating='' or rating is null then 3 else rating end as rating, tape, scene,case when sync_point='' or sync_point is null then 0 else sync_point end as sync_point, take, track_title, composer, designer, publisher, folder, genre,keywords,copyright,recordist,manufacturer,notes,microphone,directory, origination_time,unique_id,bpm,mood,short_id,cue_number,style,markers,ifnull(is_edited,0) as is_edited,ifnull(is_split,0) as is_split, ifnull(is_cloudpack, 0) as is_cloudpack,user1,user2,user3,user4,user5,user6,user7,user8,dummy,(select color from groups where groupname=[group]) as colorcode  FROM sound nolock Where is_split!=-2 AND id In (Select idSound From imports_sound Where idImport=" + importId + ");").ToList();

                    int count = query.Count;
                    int i = 0;
                    foreach (var sound in query)
                    {
                        var fullpath = funcGetFullPath(sound);

                        if (Encryption.IsEncrypt(sound.folder) || Encryption.IsEncrypt(sound.path) || fullpath.StartsWith("http"))
                        {
                            continue;
                        }

                        if (pathHash.Contains(fullpath))
                        {
                            if (sound.id != null)
                            {
                                duplicateSoundIds.Add((long)sound.id);
                            }
                        }
                        else
                        {
                            pathHash.Add(fullpath);
                        }
                        if (i % 25 == 0)
                        {
                            progressAction?.Invoke(count, i, duplicateSoundIds.Count);
                        }
                        i++;
                    }
                    return duplicateSoundIds;
                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return new List<long>();
        }

        /// <summary>
        /// Takes importId's links away from the given sounds and deletes the sounds that belong to
        /// no other import. A sound with any link to another import is recorded in duplicateIds and
        /// kept with its group links. For example, with importId 3, a sound linked to imports 3 and
        /// 5 loses only its link to 3, while a sound linked only to 3 loses that link, its group
        /// links and its sound row. The rows in missingIds are deleted as given, and a null
        /// missingIds is treated as empty.
        /// </summary>
        public async Task RemoveMissingSoundForRescan(Sound[] sounds, ImportSound[] missingIds, long importId)
        {
            try
            {
                await Task.Run(() =>
                {
                    if (missingIds == null) { missingIds = new List<ImportSound>().ToArray(); }

                    BeginTransaction();
                    var duplicateIds = new List<long>();

                    var tableGroup = _Conn.Table<GroupSound>();
                    var tableImportSound = _Conn.Table<ImportSound>();

                    foreach (var sound in sounds)
                    {
                        var otherImportsSound = tableImportSound.Where(x => x.idSound == sound.id).ToList();
                        foreach (var otherImportSound in otherImportsSound)
                        {
                            // A link row with a null id or null idImport falls into the else
                            // branch, so it marks its sound as shared rather than being deleted.
                            if (otherImportSound.id != null && otherImportSound.idImport != null && otherImportSound.idImport == importId)
                            {
                                _Conn.Delete(otherImportSound);
                            }
                            else
                            {
                                if (sound.id != null)
                                {
                                    if (!duplicateIds.Contains((long)sound.id))
                                    {
                                        duplicateIds.Add((long)sound.id);
                                    }
                                }
                            }
                        }
                    }

                    foreach (var missing in missingIds)
                    {
                        _Conn.Delete(missing);
                    }

                    // Group links are removed before the sound rows, and only for sounds not
                    // marked as shared in duplicateIds.
                    foreach (var soundItem in sounds)
                    {
                        if (soundItem.id != null)
                        {
                            if (duplicateIds.Contains((long)soundItem.id))
                            {
                                continue;
                            }
                        }

                        List<GroupSound> filtGroups = (from x in tableGroup.ToList().Where(x => x.idSound == soundItem.id) select x).ToList<GroupSound>();
                        foreach (GroupSound filtSound in filtGroups)
                        {
                            _Conn.Delete(filtSound);
                        }
                    }

                    foreach (var sound in sounds)
                    {
                        if (sound.id != null)
                        {
                            if (duplicateIds.Contains((long)sound.id))
                            {
                                continue;
                            }
                        }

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
        /// Deletes, in one transaction, the group links, the sound rows and the import links for
        /// the given ids. Cloudpacks_sound links are not touched here. An empty id list runs the
        /// queries but deletes nothing.
        /// </summary>
        public async Task OnRemoveSoundWithIds(List<long> ids)
        {
            try
            {
                await Task.Run(() =>
                {

                    // This is a deferred sqlite-net query. It runs at the foreach below, after
                    // BeginTransaction, so the reads and the deletes fall inside the same
                    // transaction.
                    var query = _Conn.Table<elvezo.Database.Domain.Entities.Sound>().Where(x => x.id != null && ids.Contains((long)x.id));
                    var tableGroup = _Conn.Table<GroupSound>();
                    BeginTransaction();

                    if (tableGroup.Any())
                    {
                        foreach (var id in ids)
                        {
                            var filtGroups = tableGroup.Where(x => x.idSound == id).ToList();
                            if (filtGroups.Count > 0)
                            {
                                // Every matching group link of each id is deleted here.
                                foreach (var g in filtGroups)
                                {
                                    _Conn.Delete(g);
                                }
                            }
                        }
                    }
                    foreach (var sound in query)
                    {
                        _Conn.Delete(sound);
                    }

                    var tableImportSound = _Conn.Table<ImportSound>();
                    foreach (var id in ids)
                    {
                        var ims = tableImportSound.Where(x => x.idSound == id).ToList();
                        foreach (var im in ims)
                        {
                            _Conn.Delete(im);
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
        /// Runs synchronously even though it returns a Task. SQLite refuses VACUUM while a
        /// transaction is open, and that error is only logged.
        /// </summary>
        public Task RunVacuum()
        {
            try
            {
                if (_Conn != null)
                {
                    _Conn.Execute("VACUUM;");
                }
            }
            catch (Exception exx)
            {
                Utils.LogWrite(LogEventType.Error, exx.Message);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Deletes every sound with id at or above maxId, then their groups_sound and imports_sound
        /// links, as three separate statements outside any transaction. Ids are written as quoted
        /// text such as '12', which SQLite converts when comparing against an integer column. When
        /// nothing matches, the IN list is empty, which SQLite accepts, and each statement deletes
        /// nothing.
        /// </summary>
        public async Task OnRemoveSoundFromMaxId(long maxId)
        {
            try
            {
                await Task.Run(() =>
                {
                    var query = _Conn.Table<elvezo.Database.Domain.Entities.Sound>().Where(x => x.id >= maxId).ToList();
                    string sql = "DELETE FROM sound WHERE id IN (" + string.Join(",", query.Select(x => $"'{x.id}'")) + ")";
                    _Conn.Execute(sql);

                    sql = "DELETE FROM groups_sound WHERE idSound IN (" + string.Join(",", query.Select(x => $"'{x.id}'")) + ")";
                    _Conn.Execute(sql);

                    sql = "DELETE FROM imports_sound WHERE idSound IN (" + string.Join(",", query.Select(x => $"'{x.id}'")) + ")";
                    _Conn.Execute(sql);
                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        /// <summary>
        /// Updates the imports row by its primary key. FolderPath and the dates are written as they
        /// stand on the object.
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
        /// Updates the cloudpacks row by its key. An unsaved pack matches no row.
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
        /// Loads the whole sound table into memory and matches in C#. On macOS it compares the path
        /// column to oldPath; elsewhere it compares Path.Combine(folder, filename), which throws if
        /// either value is null, and the exception ends the relink with only a log entry. The
        /// updates share one transaction, which opens only when at least one row matched.
        /// </summary>
        public async Task OnRelinkSoundPaths(string oldPath, string newPath)
        {
            try
            {
                await Task.Run(() =>
                {
                    var tableSound = _Conn.Table<elvezo.Database.Domain.Entities.Sound>().ToList()
                    .Where(x => Utils.IsMacOS() ? (x.path == oldPath) : (Path.Combine(x.folder, x.filename)) == oldPath);

                    if (tableSound.Count() > 0)
                    {
                        this.BeginTransaction();

                        foreach (var sound in tableSound)
                        {
                            if (Utils.IsMacOS())
                            {
                                sound.path = newPath;
                            }
                            else
                            {
                                // The folder and the filename are both taken from newPath.
                                // For example, relinking D:\a\x.wav to E:\b\y.wav leaves folder
                                // E:\b with filename y.wav.
                                sound.folder = Path.GetDirectoryName(newPath);
                                sound.filename = Path.GetFileName(newPath);
                            }

                            _Conn.Update(sound);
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
        /// All updates share one transaction. If any Update throws, the inner catch rolls back and
        /// rethrows so the outer catch logs it, which means either every sound is saved or none is.
        /// </summary>
        public async Task OnUpdateSounds(List<elvezo.Database.Domain.Entities.Sound> sounds)
        {
            try
            {
                await Task.Run(() =>
                {
                    this.BeginTransaction();

                    try
                    {
                        foreach (var sound in sounds)
                        {
                            _Conn.Update(sound);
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
        /// Single update without a transaction. A sound whose id matches no row changes nothing.
        /// </summary>
        public async Task OnUpdateSound(elvezo.Database.Domain.Entities.Sound sound)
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
        /// Reads every sound through the entity mapping. This skips the column normalization that
        /// the hand-written SELECTs apply, so values come back as stored.
        /// </summary>
        public async Task<IList<Sound>> OnGetAllRecords()
        {
            try
            {
                return await Task.Run(() =>
                {
                    return _Conn.Table<elvezo.Database.Domain.Entities.Sound>().ToList();
                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
            return new List<Sound>();
        }

        /// <summary>
        /// Collects the distinct non-empty values of one field across every sound, compared
        /// ordinally. item.GetValue must return a string, or the cast throws. Because results is
        /// the same set the lambda fills, an error partway through returns the values gathered up
        /// to that point rather than an empty set.
        /// </summary>
        public async Task<HashSet<string>> OnGetFieldValues(string fieldName)
        {
            HashSet<string> results = new HashSet<string>();
            try
            {
                return await Task.Run(() =>
                {
                    var allItems = _Conn.Table<elvezo.Database.Domain.Entities.Sound>().GetEnumerator();

                    while (allItems.MoveNext())
                    {
                        var item = allItems.Current;
                        if (item != null)
                        {
                            // A field whose value is not a string makes this cast throw
                            // InvalidCastException, which ends the scan.
                            var fieldValue = (string)item.GetValue(fieldName);

                            if (!string.IsNullOrEmpty(fieldValue) && !results.Contains(fieldValue))
                            {
                                results.Add(fieldValue);
                            }
                        }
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
        /// Remaps the caller's in-memory items rather than rows reloaded from the database. The
        /// rows are saved in one transaction, and only those whose path or folder actually changed
        /// are updated. StartsWith here takes no StringComparison, so prefix matching follows the
        /// current culture. The method returns true once the commit step runs and false if any
        /// exception was logged.
        /// </summary>
        public async Task<bool> OnRemappingSoundRecords(IList<Sound> allItems, string from, string to)
        {
            return await Task.Run(() =>
            {
                try
                {
                    this.BeginTransaction();

                    foreach (var item in allItems)
                    {
                        bool isChanged = false;

                        if (item.path != null && item.path.StartsWith(from))
                        {
                            if (!from.StartsWith(to) && item.path.StartsWith(to))
                            {
                                //Skip
                            }
                            else
                            {
                                // Only the leading from is replaced. The guard
                                // above stops a row that was already remapped from being remapped
                                // again when from is a prefix of to. For example, with from "/Vol"
                                // and to "/Vol2", "/Vol2/a.wav" is skipped; without the guard it
                                // would become "/Vol22/a.wav". When from starts with to, the guard
                                // is off, because every matching row also starts with to.
                                item.path = to + item.path.Substring(from.Length);
                                isChanged = true;
                            }
                        }

                        // The folder column follows the same prefix and guard rules as path, so a
                        // row can change in path, in folder, or in both.
                        if (item.folder != null && item.folder.StartsWith(from))
                        {
                            if (!from.StartsWith(to) && item.folder.StartsWith(to))
                            {
                                //Skip
                            }
                            else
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
        /// Remaps the path and folder of every stored sound with the same guard as
        /// OnRemappingSoundRecords, commits, and then remaps import folder lists outside that
        /// transaction. The return value reports only whether some import changed: a call that
        /// changes sounds but no import returns false.
        /// </summary>
        public async Task<bool> OnRemapping(string from, string to)
        {
            return await Task.Run(() =>
            {
                try
                {
                    bool isRemapImports = false;
                    var allItems = _Conn.Table<elvezo.Database.Domain.Entities.Sound>();
                    this.BeginTransaction();

                    foreach (Sound soundItem in allItems)
                    {
                        bool isChanged = false;

                        if (soundItem.path != null && soundItem.path.StartsWith(from))
                        {
                            if (!from.StartsWith(to) && soundItem.path.StartsWith(to))
                            {
                                //skip
                            }
                            else
                            {
                                soundItem.path = to + soundItem.path.Substring(from.Length);
                                isChanged = true;
                            }
                        }

                        if (soundItem.folder != null && soundItem.folder.StartsWith(from))
                        {
                            if (!from.StartsWith(to) && soundItem.folder.StartsWith(to))
                            {
                                //Skip
                            }
                            else
                            {
                                soundItem.folder = to + soundItem.folder.Substring(from.Length);
                                isChanged = true;
                            }
                        }

                        if (isChanged)
                        {
                            _Conn.Update(soundItem);
                        }
                    }

                    this.CommitTransaction();

                    var imports = _Conn.Table<Import>();
                    foreach (var import in imports)
                    {
                        if (import.FolderPath != null && import.FolderPath.Length > 0)
                        {
                            // FolderPath holds several folders joined by "$$$". Empty parts and
                            // repeats are dropped before remapping. For example,
                            // "/Vol/a$$$/Vol/a$$$/X" remapped from "/Vol" to "/Disk" is saved as
                            // "/Disk/a$$$/X". The cleanup is only persisted when at least one
                            // folder actually changed.
                            string[] folderPaths = import.FolderPath.Split(new[] { "$$$" }, StringSplitOptions.RemoveEmptyEntries).Distinct().ToArray();
                            List<string> folders = new List<string>();
                            bool isChanged = false;
                            foreach (string folderPath in folderPaths)
                            {
                                // Applies the same guard as for sounds: a folder that already
                                // starts with to is kept unless from itself starts with to.
                                if (!from.StartsWith(to) && folderPath.StartsWith(to))
                                 {
                                    //Skip
                                    folders.Add(folderPath);
                                 }
                                else if (folderPath.StartsWith(from))
                                {
                                    string folder = to + folderPath.Substring(from.Length);
                                    folders.Add(folder);
                                    isChanged = true;
                                }
                                else
                                {
                                    folders.Add(folderPath);
                                }
                            }

                            if (isChanged)
                            {
                                string result = String.Join("$$$", folders.ToArray());
                                import.FolderPath = result;

                                _Conn.Update(import);
                                isRemapImports = true;
                            }
                        }
                    }
                    
                    return isRemapImports;
                }
                catch (System.Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, ex.Message);
                }
                return false;
            });
        }

        /// <summary>
        /// Follows the first cloudpacks_sound link of the sound to its pack. It returns "" when
        /// there is no link, no pack, no SKU, or an error.
        /// </summary>
        public async Task<string> OnGetSKUFromId(long id)
        {
            try
            {
                return await Task<string>.Run(() =>
                {
                    var tableCloudPackSound = _Conn.Table<CloudPackSound>();
                    CloudPackSound cloudPackItem = tableCloudPackSound.Where(x => x.idSound == id).FirstOrDefault();

                    if (cloudPackItem != null)
                    {
                        var query = _Conn.Table<CloudPack>().Where(x => x.idCloudPack == cloudPackItem.idCloudPack).FirstOrDefault();
                        if (query != null)
                        {
                            if (query.SKU != null)
                                return query.SKU;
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
        /// Returns "" both for an unknown id and for a null title, so callers cannot tell the two
        /// apart.
        /// </summary>
        public async Task<string> OnGetTrackTitleFromId(long id)
        {
            try
            {
                return await Task<string>.Run(() =>
                {
                    var query = _Conn.Table<elvezo.Database.Domain.Entities.Sound>().Where(x => x.id != null && x.id == id).FirstOrDefault();
                    if (query != null && query.track_title != null) { return query.track_title; }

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
        /// Deletes only the cloudpacks row, leaving its sounds and links. It returns true even when
        /// no pack had that id; false means an exception was logged.
        /// </summary>
        public async Task<bool> RemoveCPDBFromCurrentDB(long idCloudPack)
        {
            return await Task<bool>.Run(() =>
            {
                try
                {
                    var query = _Conn.Table<CloudPack>().Where(x => x.idCloudPack == idCloudPack).FirstOrDefault();
                    if (query != null)
                    {
                        _Conn.Delete(query);
                    }

                    return true;
                }
                catch (System.Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, ex.Message);
                    return false;
                }
            }
           );
        }

        /// <summary>
        /// Returns the highest sound id, or 0 for an empty table or an error. The Any check keeps
        /// Max from running over no rows.
        /// </summary>
        public async Task<long> GetSoundMaxId()
        {
            try
            {
                return await Task<long>.Run(() =>
                {
                    long maxId = 0;
                    var soundTable = _Conn.Table<elvezo.Database.Domain.Entities.Sound>();
                    if (soundTable.Any())
                    {
                        maxId = soundTable.Max(x => x.id) ?? 0;
                    }
                    return maxId;
                }
               );
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return 0;
        }

        /// <summary>
        /// Returns the row count reported by Insert, or 0 on error. The new autoincrement id is
        /// written back into sound.id.
        /// </summary>
        public async Task<int> AddSound(elvezo.Database.Domain.Entities.Sound sound)
        {
            try
            {
                return await Task<int>.Run(() =>
                {
                    return _Conn.Insert(sound);
                }
                );
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return 0;
        }

        /// <summary>
        /// Wraps the connection's IsReady and discards its database path output.
        /// </summary>
        public bool IsReady()
        {
            string dbpath = "";
            return _Conn.IsReady(out dbpath);
        }

        /// <summary>
        /// Hands the action straight to the connection's OnSync.
        /// </summary>
        public void OnSync(Action action)
        {
            _Conn.OnSync(action);
        }

        /// <summary>
        /// Copies every row of a database attached as CPDB into sound, with is_cloudpack set to 1
        /// and is_split to -1. It only runs after an ATTACH ... AS CPDB.
        /// </summary>
        public static readonly string add_cpdata_sql = "insert into sound (path, filename, description, length, bit_depth, channels, date_added, sample_rate, type, cd_title, artist, coding_history, original_date, originator_ref, originator, timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name, rating,	tape, scene, sync_point, take, track_title, composer, designer, publisher, folder, genre, keywords, copyright, recordist, manufacturer, notes, microphone, directory, is_cloudpack, is_split) select path, filename, description, length, bit_depth, channels, date_added, sample_rate, type, cd_title, artist, coding_history, original_date, originator_ref, originator, timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name, rating, tape, scene, sync_point, take, track_title, composer, designer, publisher, folder, genre, keywords, copyright, recordist, manufacturer, notes, microphone, directory, 1, -1 from CPDB.sound;";
        /// <summary>
        /// Matches add_cpdata_sql except that copied rows get is_cloudpack 3.
        /// </summary>
        public static readonly string add_freecpdata_sql = "insert into sound (path, filename, description, length, bit_depth, channels, date_added, sample_rate, type, cd_title, artist, coding_history, original_date, originator_ref, originator, timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name, rating,	tape, scene, sync_point, take, track_title, composer, designer, publisher, folder, genre, keywords, copyright, recordist, manufacturer, notes, microphone, directory, is_cloudpack, is_split) select path, filename, description, length, bit_depth, channels, date_added, sample_rate, type, cd_title, artist, coding_history, original_date, originator_ref, originator, timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name, rating, tape, scene, sync_point, take, track_title, composer, designer, publisher, folder, genre, keywords, copyright, recordist, manufacturer, notes, microphone, directory, 3, -1 from CPDB.sound;";
        /// <summary>
        /// Copies rows from the main sound table into COLDB.sound with is_cloudpack 0 and is_split
        /// -1. The text ends with "where ", so a filter must be appended before running it, as
        /// CopyCollectionDataToNewDB does.
        /// </summary>
        public static readonly string add_collectiondata_sql = "insert into COLDB.sound(path, filename, description, length, bit_depth, channels, date_added, sample_rate, type, cd_title, artist, coding_history, original_date, originator_ref, originator, timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name, rating,	tape, scene, sync_point, take, track_title, composer, designer, publisher, folder, genre, keywords, copyright, recordist, manufacturer, notes, microphone, directory, is_cloudpack, is_split) select path, filename, description, length, bit_depth, channels, date_added, sample_rate, type, cd_title, artist, coding_history, original_date, originator_ref, originator, timecode, subcategory, category, comments, episode, frame_rate, [group], library, location, project_name, rating, tape, scene, sync_point, take, track_title, composer, designer, publisher, folder, genre, keywords, copyright, recordist, manufacturer, notes, microphone, directory, 0, -1 from sound where ";

        /// <summary>
        /// Attaches dbPath as COLDB, copies the sound rows matching files into it, and detaches in
        /// finally even when the copy fails. The target file must already hold a sound table with
        /// the listed columns. It returns the number of rows inserted, or 0 after a logged error.
        /// </summary>
        public async Task<long> CopyCollectionDataToNewDB(string dbPath, HashSet<string> files)
        {
            long csv_exported = 0;
            try
            {
                return await Task<long>.Run(() =>
                {
                    string attachDB = "ATTACH DATABASE ? AS COLDB;";
                    _Conn.Execute(attachDB, dbPath);
                    try
                    {
                        string addsql = add_collectiondata_sql;

                        // On macOS rows are matched by their full path. Elsewhere the folder and the
                        // filename are tested together as a pair, so only rows matching one of the
                        // given files are copied.
                        if (Utils.IsMacOS())
                        {
                            // Quotes inside paths are doubled, so a file /a/b's.wav gives path
                            // IN('/a/b''s.wav'). An empty set gives IN(''), which matches only
                            // rows whose path is empty.
                            addsql += " path IN('" + String.Join("','", files.Select(x => x.Replace("'", "''"))) + "');";
                        }
                        else
                        {
                            // The leading (NULL, NULL) row lets each file add its own
                            // ",(dir,name)" pair; it never matches, because comparisons with NULL
                            // are not true. For example, C:\S\x.wav adds ,('C:\S','x.wav'). An
                            // empty set therefore matches nothing. A file with no directory part
                            // adds '' for the folder.
                            addsql += " (folder, filename) IN (VALUES (NULL, NULL)" + String.Concat(files.Select(x => ",('" + Path.GetDirectoryName(x)?.Replace("'", "''") + "','" + Path.GetFileName(x)?.Replace("'", "''") + "')")) + ");";
                        }

                        csv_exported = _Conn.Execute(addsql);
                    }
                    finally
                    {
                        string detachDB = "DETACH DATABASE COLDB;";
                        _Conn.Execute(detachDB);
                    }
                    return csv_exported;
                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return csv_exported;
        }

        /// <summary>
        /// Imports a downloaded pack database as cloud pack sounds. Unless the lowercased SKU
        /// contains the literal tested below, the pack file's paths are first rewritten by
        /// DBUtils.UpdateCPPath. A pack whose CPName already exists is not imported again; its id
        /// is returned. Otherwise the pack's sounds are copied into sound, a cloudpacks row is
        /// added, every new sound is linked to it, and the new pack id is returned. It returns 0 on
        /// any logged failure.
        /// </summary>
        public async Task<long> AddCPDBToCurrentDB(string cpDBPath, string serverName, string dispName, string sku, string downloadPath, string companyName, string purchasedDate, string desc, string team, string userId)
        {
            try
            {
                return await Task.Run(async () =>
                {
                    if (!sku.ToLower().Contains("bbc-000"))
                    {
                        DBUtils.UpdateCPPath(cpDBPath, serverName, "bh-000", sku);
                    }
                    var checkData = _Conn.Table<CloudPack>().Where(x => x.CPName == dispName).FirstOrDefault();

                    if(checkData != null)
                    {
                        return checkData.idCloudPack != null ? (long)checkData.idCloudPack : 0;
                    }

                    string attachDB = "Attach Database ? As CPDB;";
                    _Conn.Execute(attachDB, cpDBPath);
                    long startId = 0;
                    try
                    {
                        // Each row is copied without its id, so the main database assigns new
                        // keys. SKUs ending in "-000" mark the copies with is_cloudpack 3 and all
                        // others with 1. InsertAll's true argument runs the whole batch in one
                        // transaction.
                        List<Sound> cpdataSoundInfo = _Conn.Query<Sound>("select * from CPDB.sound");
                        bool isFree = sku.EndsWith("-000");
                        var sounds = new List<Sound>();
                        foreach (var sound in cpdataSoundInfo)
                        {
                            var s = new Sound();
                            s.CopyWithoutId(sound);
                            s.is_cloudpack = isFree ? 3 : 1;
                            sounds.Add(s);
                        }
                        _Conn.InsertAll(sounds, true);

                        // startId is one below the first new id, so "id > startId" later selects
                        // exactly this batch: if the new rows got ids 501 to 800, startId is 500.
                        // A pack with no sounds makes sounds[0] throw; CPDB is still detached in
                        // finally, and the outer catch returns 0.
                        startId = (long)sounds[0].id - 1;
                    }
                    finally
                    {
                        attachDB = "Detach Database CPDB;";
                        _Conn.Execute(attachDB);
                    }

                    // DateAdded is today's short date unless the SKU contains "-000" anywhere, in
                    // which case it is purchasedDate. This test uses Contains while isFree uses
                    // EndsWith, so a SKU such as "ABC-000-X" keeps purchasedDate but marks its
                    // sounds with is_cloudpack 1.
                    var dateTimeNow = DateTime.Now.ToShortDateString();

                    if(sku.Contains("-000"))
                    {
                        dateTimeNow = purchasedDate;
                    }

                    //Save to local group.
                    var inputGroup = new CloudPack()
                    {
                        DateAdded = dateTimeNow,
                        PurchasedDate = purchasedDate,
                        CPName = dispName,
                        CompanyName = companyName,
                        DownloadPath = downloadPath,
                        idGroup = 0,
                        isDimmed = 0,
                        SKU = sku,
                        Desc = desc,
                        Team = team,
                        UserId = Convert.ToInt32(userId)
                    };
                    // An insert failure is logged here. idCloudPack then stays null, the copied
                    // sounds are removed again, no links are written and 0 is returned.
                    // UserId above comes from Convert.ToInt32, which gives 0 for null and throws
                    // FormatException for non-numeric text.
                    try
                    {
                        _Conn.Insert(inputGroup);
                    }
                    catch(Exception ex)
                    {
                        Utils.LogWrite(LogEventType.Error, ex.Message);
                        _Conn.Execute("DELETE FROM sound WHERE id > ?", startId);
                    }

                    //Add contents for the CP
                    if (inputGroup.idCloudPack != null)
                    {
                        // Links every sound added after startId to the new pack in one INSERT ...
                        // SELECT.
                        string sql = $"INSERT INTO cloudpacks_sound(idCloudPack,idSound) SELECT {inputGroup.idCloudPack.Value}, id FROM sound WHERE id > {startId}";
                        _Conn.Execute(sql);
                    }

                    if (inputGroup.idCloudPack != null)
                    {
                        return inputGroup.idCloudPack.Value;
                    }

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
        /// Returns the link rows of one group, or an empty list on error.
        /// </summary>
        public async Task<IList<GroupSound>> ReadGroupSound(long? idGroup)
        {
            try
            {
                return await Task<List<GroupSound>>.Run(() =>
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
        /// Lists every group link of one sound, so a sound in three groups yields three rows.
        /// </summary>
        public async Task<IList<GroupSound>> GetGroupsForSound(long soundId)
        {
            try
            {
                return await Task<List<GroupSound>>.Run(() =>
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
        /// Inserts one link without checking for an existing one; ContainsFileToGroup is the check.
        /// A null idGroup or idSound makes the long cast throw, which is logged and returns false.
        /// </summary>
        public async Task<bool> AddFilesToGroupWithoutTransaction(long? idGroup, long? idSound)
        {
            try
            {
                return await Task<bool>.Run(() =>
                {
                    var gs = new GroupSound
                    {
                        idGroup = (long)idGroup,
                        idSound = (long)idSound
                    };

                    _Conn.Insert(gs);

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
        /// Each link is inserted separately, with no transaction and no duplicate check. A failure
        /// partway through keeps the links already inserted and returns false. A null entry in
        /// idSounds fails at its cast.
        /// </summary>
        public async Task<bool> AddFilesToGroup(long? idGroup, long?[] idSounds)
        {
            try
            {
                return await Task<bool>.Run(() =>
                {
                    foreach (long? idSound in idSounds)
                    {
                        var gs = new GroupSound
                        {
                            idGroup = (long) idGroup,
                            idSound = (long) idSound
                        };

                        _Conn.Insert(gs);
                    }
                    return true;
                }
                );
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Returns true when at least one matching link exists, and false for no match or an error.
        /// </summary>
        public async Task<bool> ContainsFileToGroup(long? idGroup, long? idSound)
        {
            try
            {
                return await Task<bool>.Run(() =>
                    {
                        var query = _Conn.Table<GroupSound>().Where(x => x.idGroup == idGroup && x.idSound == idSound).ToList();
                        if (query.Count > 0)
                        {
                            return true;
                        }

                        return false;
                    }
                );
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Deletes only the first matching link, so if the same pair was inserted twice one copy
        /// remains. It returns false when no link matched.
        /// </summary>
        public async Task<bool> RemoveFileToGroup(long? idGroup, long? idSound)
        {
            try
            {
                return await Task<bool>.Run(() =>
                    {
                        var query = _Conn.Table<GroupSound>().Where(x => x.idGroup == idGroup && x.idSound == idSound).ToList();
                        if (query.Count > 0)
                        {
                            _Conn.Delete(query[0]);
                            return true;
                        }

                        return false;
                    }
                );
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Has the same effect as RemoveFileToGroup: one matching link is deleted, and the method
        /// returns whether one was found.
        /// </summary>
        public async Task<bool> RemoveFileToGroupWithoutTransaction(long? idGroup, long? idSound)
        {
            try
            {
                return await Task<bool>.Run(() =>
                {
                    var query = _Conn.Table<GroupSound>().Where(x => x.idGroup == idGroup && x.idSound == idSound).ToList();
                    if (query.Count > 0)
                    {
                        _Conn.Delete(query.First());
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
        /// Moves every link of importId to targetImportId in one transaction, then appends the
        /// source folders to the target's "$$$" list, saves the target and deletes the source
        /// import. With target "A" and source "B", the result is "A$$$B". An empty target gives
        /// "$$$B", and OnRemapping's split drops that empty part. If either import is missing, the
        /// error comes after the commit, so the moved links stay moved.
        /// </summary>
        public async Task CombineImport(long importId, long targetImportId)
        {
            try
            {
                await Task.Run(() =>
                {
                    var import = _Conn.Table<Import>().Where(x => x.idImport == importId).FirstOrDefault();
                    var targetImport = _Conn.Table<Import>().Where(x => x.idImport == targetImportId).FirstOrDefault();
                    var sounds = _Conn.Table<ImportSound>().Where(x => x.idImport == importId);

                    BeginTransaction();

                    foreach (var sound in sounds)
                    {
                        sound.idImport = targetImportId;
                        _Conn.Update(sound);
                    }

                    CommitTransaction();

                    targetImport.FolderPath = String.Join("$$$", new[] { targetImport.FolderPath , import.FolderPath });
                    _Conn.Update(targetImport);
                    _Conn.Delete(import);
                });
            }
            catch (System.Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        /// <summary>
        /// Detaches the schema named FROMDB by default. A non-empty dbPath is used as the schema
        /// name instead, with its quotes doubled.
        /// </summary>
        private void DetachDatabase(string dbPath = "")
        {
            try
            {
                var dettach_sql = "DETACH Database FROMDB;";
                if (dbPath != "")
                {
                    dettach_sql = "DETACH Database '" + dbPath.Replace("'", "''") + "'";
                }
                var result = _Conn.Execute(dettach_sql);
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }
        }

        private (bool cpVersion, bool importVersion) IsOldDB(SQLite.SQLiteConnection conn)
        {
            bool cpVersion = false, importVersion = false;
            try
            {
                var columns = conn.CreateCommand("PRAGMA FROMDB.table_info(sound)").ExecuteQuery<dynamic>();
                foreach (var col in columns)
                {
                    if (col.name == "is_cloudpack")
                    {
                        cpVersion = true;
                    }
                    if (col.name == "is_split")
                    {
                        importVersion = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return (cpVersion, importVersion);
        }

        /// <summary>
        /// Copies every row of the sound table in another SQLite file into the main database under
        /// new ids, then creates an import named importName that links them. It returns (import id,
        /// first new sound id), or (0, 0) when the file has no sound table, holds no rows, or any
        /// step fails. The rows are inserted one at a time without a transaction. If the import
        /// cannot be created, the copied rows are deleted again.
        /// </summary>
        public async Task<(long, long)> CreateImportFromDB(string dbPath, string importName)
        {
            try
            {
                return await Task<(long, long)>.Run(async () =>
                {
                    var importDB = new SQLite.SQLiteConnection(dbPath);
                    var lastSoundId = (long)0;

                    try
                    {
                        // The CASE yields 'ok' or 'ko', and only 'ko' stops the copy early. A null
                        // result lets it go on, and the Table read then fails into the catch.
                        var isSoundTable = importDB.CreateCommand("select case when (select exists(SELECT name FROM sqlite_master WHERE type='table' and name='sound'))=1 then 'ok' else 'ko' end").ExecuteQueryScalars<string>().FirstOrDefault();
                        if (isSoundTable != null && isSoundTable == "ko")
                        {
                            return (0, 0);
                        }

                        var (cpVersion, importVersion) = IsOldDB(importDB);

                        foreach (var sound in importDB.Table<elvezo.Database.Domain.Entities.Sound>())
                        {
                            sound.id = null;
                            _Conn.Insert(sound);

                            // Despite its name, lastSoundId keeps the first id assigned in this
                            // batch. The link step below and the cleanup both select ids at or
                            // above it.
                            if (lastSoundId == 0)
                            {
                                lastSoundId = (long)(sound.id == null ? 0 : sound.id);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Utils.LogWrite(LogEventType.Error, ex.Message);
                        return (0, 0);
                    }
                    finally
                    {
                        importDB.Close();
                        importDB.Dispose();
                    }

                    try
                    {
                        if (lastSoundId > 0)
                        {
                            // DateAdded and DateScanned get the same local timestamp in the
                            // yyyy/MM/dd HH:mm:ss pattern.
                            var dateAdd = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                            var lastImportId = await AddImport(new Import
                            {
                                ImportName = importName,
                                FolderPath = "",
                                DateAdded = dateAdd,
                                DateScanned = dateAdd
                            });

                            if (lastImportId > 0)
                            {
                                await AddImportSoundId(lastImportId.ToString(), lastSoundId.ToString());
                                return (lastImportId, lastSoundId);
                            }
                            // This runs only when AddImport returned 0; it removes the copied
                            // batch so no unlinked sounds remain.
                            _Conn.Execute("DELETE FROM sound WHERE id >= ?", lastSoundId);
                        }
                    }
                    catch (Exception ex)
                    {
                        Utils.LogWrite(LogEventType.Error, ex.Message);
                    }

                    return (0, 0);
                });
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, ex.Message);
            }

            return (0, 0);
        }

        public void Reload()
        {
        }

        /// <summary>
        /// Rebuilds v_sound in the file at dbPath using its own connection, which the using block
        /// disposes. The table is dropped and recreated, filled from the current data, and then the
        /// insert, update and delete triggers are recreated. The cloudpacks, imports and groups
        /// triggers that Open runs are not recreated here. It returns false on any error, and steps
        /// already done stay applied.
        /// </summary>
        public Task<bool> RebuildIndex(string dbPath)
        {
            return Task.Run(() =>
            {
                try
                {
                    using (var _sqliteConnection = new SQLite.SQLiteConnection(dbPath))
                    {
                        string dropFTSTable = "DROP TABLE IF EXISTS v_sound";
                        _sqliteConnection.CreateCommand(dropFTSTable).ExecuteNonQuery();

                        string create_v_sound_query = elvezo.Database.DBUtils.create_v_sound_query;
                        string insert_vsound_query = elvezo.Database.DBUtils.insert_vsound_query;
                        string triggerins = DBUtils.trigger_insert;
                        string triggerupd = DBUtils.trigger_update;
                        string triggerdel = DBUtils.trigger_delete;

                        _sqliteConnection.CreateCommand(create_v_sound_query).ExecuteNonQuery();
                        // The fill runs before the triggers are recreated.
                        _sqliteConnection.CreateCommand(insert_vsound_query).ExecuteNonQuery();
                        _sqliteConnection.CreateCommand(triggerins).ExecuteNonQuery();
                        _sqliteConnection.CreateCommand(triggerupd).ExecuteNonQuery();
                        _sqliteConnection.CreateCommand(triggerdel).ExecuteNonQuery();

                        return true;
                    }
                }
                catch (Exception exx)
                {
                    Utils.LogWrite(LogEventType.Error, exx.Message);
                }
                return false;
            });
        }
    }
}
