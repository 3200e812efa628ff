// Stand-in for the LiteSync flavour of sqlite-net: LiteSync is a commercial replicated SQLite whose
// SQLiteConnection adds IsReady and OnSync for its replication server, which can't be had here.
// Over a plain sqlite-net connection there is no replication: the file is ready as soon as it is
// open, and no remote change ever arrives to raise the sync callback.
// The class sits in the global namespace because the callers call these as instance members of
// SQLite.SQLiteConnection, without importing any namespace for them.
using System;
using SQLite;

public static class LiteSyncExtensions
{
    /// <summary>
    /// A plain file is ready once it is open; dbPath receives the connection's file path.
    /// </summary>
    public static bool IsReady(this SQLiteConnection connection, out string dbPath)
    {
        dbPath = connection.DatabasePath;
        return connection.Handle != null && !connection.Handle.IsInvalid;
    }

    /// <summary>
    /// Replication would call action after each synchronisation; a plain file never syncs.
    /// </summary>
    public static void OnSync(this SQLiteConnection connection, Action action)
    {
    }
}
