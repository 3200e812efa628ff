using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace elvezo.Database;

/// <summary>
/// Microsoft.Data.Sqlite and sqlite-net both call SQLite through SQLitePCLRaw's e_sqlite3 provider.
/// The bundled e_sqlite3 build rejects double-quoted text literals, which this library's SQL uses,
/// so where the system libsqlite3 is present (it accepts them) the provider is pointed at it before
/// any database is opened.
/// </summary>
internal static class SqliteNative
{
    [ModuleInitializer]
    internal static void UseSystemSqlite()
    {
        NativeLibrary.SetDllImportResolver(typeof(SQLitePCL.SQLite3Provider_e_sqlite3).Assembly,
            (name, assembly, path) => name == "e_sqlite3" && NativeLibrary.TryLoad("libsqlite3.so.0", out var handle) ? handle : IntPtr.Zero);
    }
}
