/*
 * Local definitions in the SQLite namespace: open and create flag sets, table-creation and
 * change-notification results, and the Table, PrimaryKey and AutoIncrement attributes the entity
 * classes use.
 */
using System;

namespace SQLite
{
    /// <summary>
    /// Bit flags combined with OR; ProtectionCompleteUntilFirstUserAuthentication (0x00300000) is
    /// the OR of the two values before it, so HasFlag(ProtectionComplete) is also true for it.
    /// </summary>
    [Flags]
    public enum SQLiteOpenFlags
    {
        ReadOnly = 0x00000001,
        ReadWrite = 0x00000002,
        Create = 0x00000004,
        NoMutex = 0x00008000,
        FullMutex = 0x00010000,
        SharedCache = 0x00020000,
        PrivateCache = 0x00040000,
        ProtectionComplete = 0x00100000,
        ProtectionCompleteUnlessOpen = 0x00200000,
        ProtectionCompleteUntilFirstUserAuthentication = 0x00300000,
        ProtectionNone = 0x00400000
    }

    [Flags]
    public enum CreateFlags
    {
        None = 0,
        ImplicitPK = 1,
        ImplicitIndex = 2,
        /// <summary>
        /// AllImplicit is ImplicitPK | ImplicitIndex (1 | 2 = 3); FullTextSearch4 and
        /// FullTextSearch5 each shift one bit further left, giving 0x200 and 0x400.
        /// </summary>
        AllImplicit = 3,
        AutoIncPK = 4,
        FullTextSearch3 = 0x100,
        FullTextSearch4 = FullTextSearch3 << 1,
        FullTextSearch5 = FullTextSearch4 << 1
    }

    public enum CreateTableResult
    {
        Created = 0,
        Migrated = 1
    }

    public enum NotifyTableChangedAction
    {
        Insert = 0,
        Update = 1,
        Delete = 2
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TableAttribute : Attribute
    {
        public string Name { get; set; }

        public TableAttribute(string name)
        {
            Name = name;
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class PrimaryKeyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class AutoIncrementAttribute : Attribute
    {
    }
}
