/*
 * Supplies Entity Framework Core contexts for a SQLite database, either one cached context per
 * managed thread or a new unshared context on request. The constructor first runs the schema setup
 * once: base tables, the join and v_sound tables when absent, a column addition and backfill, and
 * the triggers. Only after that does it publish itself to the static Inst. Per-thread contexts are
 * held weakly in _threadContexts and strongly in _liveContexts. Lookups go through the weak map,
 * and Dispose disposes whatever it can still reach there and then clears both maps.
 */
using System;
using System.Threading;
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using elvezo.Helper;

namespace elvezo.Database.Infrastructure
{
    public class DbFactory : IDbFactory, IDisposable
    {
        /// <summary>
        /// Set as the last step of the constructor, so it points at the most recently constructed
        /// factory whose initialization succeeded; if EnsureInitialized throws, Inst keeps its
        /// previous value.
        /// </summary>
        public static DbFactory Inst;
        private bool _disposed;
        /// <summary>
        /// The single delegate behind every context this class makes: per-thread contexts,
        /// CreateNewContext results and the short-lived contexts used for schema setup and repair.
        /// </summary>
        private readonly Func<elvezoContext> _instanceFunc;
        private bool _isInitialized = false;
        private readonly object _initLock = new object();
        /// <summary>
        /// Keyed by ManagedThreadId; these references alone would not keep a context alive, so
        /// lookups must check that the target still exists.
        /// </summary>
        private readonly ConcurrentDictionary<int, WeakReference<elvezoContext>> _threadContexts = new();
        /// <summary>
        /// The strong reference per thread; overwriting an entry drops the previous context's
        /// strong reference, after which its weak entry can die and be removed by
        /// CleanupDeadReferences.
        /// </summary>
        private readonly ConcurrentDictionary<int, elvezoContext> _liveContexts = new();

        /// <summary>
        /// Each read resolves to the calling thread's context, so two threads never share one, and
        /// code resuming after an await on a different thread sees that thread's context instead.
        /// </summary>
        public DbContext DbContext => GetOrCreateContextForCurrentThread();

        /// <summary>
        /// The returned context is in neither map, so Dispose never touches it and the caller must
        /// dispose it.
        /// </summary>
        public elvezoContext CreateNewContext()
        {
            return _instanceFunc.Invoke();
        }

        public DbFactory(Func<elvezoContext> dbContextFactory)
        {
            _instanceFunc = dbContextFactory;

            // Ensure database is initialized
            EnsureInitialized();

            Inst = this;
        }

        /// <summary>
        /// A cached context is reused only when its weak target is still alive and not disposed.
        /// For example, if a caller disposed thread 5's context, IsDisposed returns true, and a new
        /// context replaces both map entries for key 5.
        /// </summary>
        private elvezoContext GetOrCreateContextForCurrentThread()
        {
            var threadId = Thread.CurrentThread.ManagedThreadId;

            // Try to get existing context for this thread
            if (_threadContexts.TryGetValue(threadId, out var weakRef))
            {
                if (weakRef.TryGetTarget(out var existingContext))
                {
                    if (!existingContext.IsDisposed())
                    {
                        return existingContext;
                    }
                }
            }

            // Create new context for this thread
            var newContext = _instanceFunc.Invoke();
            // A strong reference is kept per thread as well, so the context and its tracked changes
            // stay alive until it is disposed or replaced.
            _liveContexts[threadId] = newContext;
            // Both the add and the update path store a reference to the same new context, so the
            // entry always matches _liveContexts.
            _threadContexts.AddOrUpdate(threadId,
                new WeakReference<elvezoContext>(newContext),
                (key, oldValue) => new WeakReference<elvezoContext>(newContext));

            // Clean up dead references
            CleanupDeadReferences();

            Utils.LogWrite(LogEventType.Debug, $"Created new DbContext for thread {threadId}");

            return newContext;
        }

        /// <summary>
        /// Double-checked locking: the flag is set only after the setup succeeds, so a failure
        /// leaves it false, is logged and is rethrown out of the constructor.
        /// </summary>
        private void EnsureInitialized()
        {
            if (_isInitialized)
                return;

            lock (_initLock)
            {
                if (_isInitialized)
                    return;

                try
                {
                    MigrateAndCreateFTSTable();
                    _isInitialized = true;
                    Utils.LogWrite(LogEventType.Information, "Database initialized successfully");
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, $"Database initialization failed: {ex.Message}");
                    throw;
                }
            }
        }

        /// <summary>
        /// Keys are gathered first and removed afterwards. Only entries whose target has been
        /// garbage-collected are removed; an entry whose context is alive but disposed stays until
        /// that thread's next lookup replaces it.
        /// </summary>
        private void CleanupDeadReferences()
        {
            var deadKeys = new List<int>();

            foreach (var kvp in _threadContexts)
            {
                if (!kvp.Value.TryGetTarget(out _))
                {
                    deadKeys.Add(kvp.Key);
                }
            }

            foreach (var key in deadKeys)
            {
                _threadContexts.TryRemove(key, out _);
            }
        }

        /// <summary>
        /// Runs on its own context, which is disposed afterwards. The steps run in order: base
        /// tables first, then groups_sound and v_sound, which are created and filled only when
        /// sqlite_master lacks them. Next come the DateScanned column and its backfill and the drop
        /// of split, with the triggers created last, once every table exists.
        /// </summary>
        private void MigrateAndCreateFTSTable()
        {
            using (var context = _instanceFunc.Invoke())
            {
                context.Database.ExecuteSqlRaw(DBUtils.create_sound_query);
                context.Database.ExecuteSqlRaw(DBUtils.create_group_query);
                context.Database.ExecuteSqlRaw(DBUtils.create_import_query);
                context.Database.ExecuteSqlRaw(DBUtils.create_cloudpack_query);
                context.Database.ExecuteSqlRaw(DBUtils.create_imports_sound_query);

                // The query runs when Count() enumerates it; zero rows means the table is absent,
                // so its create and insert queries run only on that first setup.
                var tables = context.Database.SqlQueryRaw<string>("SELECT name FROM sqlite_master WHERE type='table' AND name='groups_sound'");
                if (tables == null || tables.Count() == 0)
                {
                    context.Database.ExecuteSqlRaw(DBUtils.create_groups_sound_query);
                    context.Database.ExecuteSqlRaw(DBUtils.insert_groupsound_query);
                }

                context.Database.ExecuteSqlRaw(DBUtils.create_cloudpacks_sound_query);

                tables = context.Database.SqlQueryRaw<string>("SELECT name FROM sqlite_master WHERE type='table' AND name='v_sound'");
                if (tables == null || tables.Count() == 0)
                {
                    context.Database.ExecuteSqlRaw(DBUtils.create_v_sound_query);
                    context.Database.ExecuteSqlRaw(DBUtils.insert_vsound_query);
                }

                // SQLite rejects ADD COLUMN when the column already exists, so the empty catch
                // lets this run on every start; any other error here is swallowed too.
                try
                {
                    context.Database.ExecuteSqlRaw("ALTER TABLE imports ADD COLUMN DateScanned DATE;");
                }
                catch
                {
                }

                try
                {
                    // Rows with no DateScanned, whether NULL from the new column or an empty
                    // string, take their DateAdded value.
                    context.Database.ExecuteSqlRaw("UPDATE imports SET DateScanned=DateAdded WHERE DateScanned IS NULL OR DateScanned = '';");
                }
                catch
                {
                }

                try
                {
                    context.Database.ExecuteSqlRaw("Drop Table If Exists split");
                }
                catch
                {
                }

                context.Database.ExecuteSqlRaw(DBUtils.trigger_delete);
                context.Database.ExecuteSqlRaw(DBUtils.trigger_insert);
                context.Database.ExecuteSqlRaw(DBUtils.trigger_update);
                context.Database.ExecuteSqlRaw(DBUtils.trigger_cloudpacks);
                context.Database.ExecuteSqlRaw(DBUtils.trigger_imports);
                context.Database.ExecuteSqlRaw(DBUtils.trigger_groups);
            }
        }

        /// <summary>
        /// Drops and rebuilds v_sound without any existence check, using a separate context that is
        /// disposed afterwards; the cached per-thread contexts are left as they are.
        /// </summary>
        public void RepaireDBForFTS()
        {
            using (var context = _instanceFunc.Invoke())
            {
                context.Database.ExecuteSqlRaw("DROP TABLE IF EXISTS v_sound");
                context.Database.ExecuteSqlRaw(DBUtils.create_v_sound_query);
                context.Database.ExecuteSqlRaw(DBUtils.insert_vsound_query);
            }
        }

        /// <summary>
        /// A second call returns at once. A failure while disposing one context is logged as a
        /// warning and the loop goes on, so the maps are still cleared.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;

            // Dispose all thread contexts
            foreach (var weakRef in _threadContexts.Values)
            {
                if (weakRef.TryGetTarget(out var context))
                {
                    try
                    {
                        context?.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Utils.LogWrite(LogEventType.Warning, $"Error disposing DbContext: {ex.Message}");
                    }
                }
            }

            _threadContexts.Clear();
            _liveContexts.Clear();

            Utils.LogWrite(LogEventType.Information, "DbFactory disposed successfully");
        }
    }

    // Extension method to check if DbContext is disposed
    public static class DbContextExtensions
    {
        /// <summary>
        /// Reads ChangeTracker, which EF Core throws ObjectDisposedException for once a context is
        /// disposed; any other exception is reported as not disposed.
        /// </summary>
        public static bool IsDisposed(this DbContext context)
        {
            try
            {
                // Try to access a property that will throw if disposed
                var _ = context.ChangeTracker;
                return false;
            }
            catch (ObjectDisposedException)
            {
                return true;
            }
            catch
            {
                return false; // Assume not disposed if we can't determine
            }
        }
    }
}
