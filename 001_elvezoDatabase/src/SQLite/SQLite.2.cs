using System;
using System.Runtime.CompilerServices;
using System.Linq.Expressions;
using Microsoft.Data.Sqlite;

namespace SQLite
{
    /// <summary>
    /// Bit flags for table creation. AllImplicit is ImplicitPK | ImplicitIndex (1 | 2 = 3), and the
    /// full-text values sit above the low bits so they can be combined with them.
    /// </summary>
    [System.Flags]
    public enum CreateFlags
    {
        /// <summary>
        /// Use the default creation options.
        /// </summary>
        None = 0,

        ImplicitPK = 1,

        ImplicitIndex = 2,

        AllImplicit = 3,

        AutoIncPK = 4,

        /// <summary>
        /// Create virtual table using FTS3
        /// </summary>
        FullTextSearch3 = 0x100,

        /// <summary>
        /// Create virtual table using FTS4
        /// </summary>
        FullTextSearch4 = 0x200,

        /// <summary>
        /// Create virtual table using FTS5
        /// </summary>
        FullTextSearch5 = 0x400,
    };
    public enum CreateTableResult
    {
        Created,
        Migrated,
    }
    public enum NotifyTableChangedAction
    {
        Insert,
        Update,
        Delete,
    }
    /// <summary>
    /// Bit flags passed when opening SQLite. The protection values from 0x00100000 to 0x00400000
    /// are distinct values rather than single bits: ProtectionCompleteUntilFirstUserAuthentication
    /// (0x00300000) equals the two before it OR-ed together.
    /// </summary>
    [Flags]
    public enum SQLiteOpenFlags
    {
        ReadOnly = 1, // file is opened in read-only mode
        ReadWrite = 2, // file is opened for reading and writing
        Create = 4, // file is created if it does not already exist
        NoMutex = 0x8000, // open connection in multi-thread mode
        FullMutex = 0x10000, // open connection in serialized mode
        SharedCache = 0x20000, // open connection in shared cache mode
        PrivateCache = 0x40000, // open connection in private cache mode
        ProtectionComplete = 0x00100000, // specifies complete file protection
        ProtectionCompleteUnlessOpen = 0x00200000, // specifies partial file protection
        ProtectionCompleteUntilFirstUserAuthentication = 0x00300000, // specifies partial file protection
        ProtectionNone = 0x00400000 // no file protection
    }
}
