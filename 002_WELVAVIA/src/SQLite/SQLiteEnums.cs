/*
 * Bit-flag enums for table creation and database open options, plus an enum naming the three kinds
 * of table change.
 */
using System;

namespace SQLite
{
    [Flags]
    public enum CreateFlags
    {
        None = 0,
        ImplicitPK = 1,
        ImplicitIndex = 2,
        /// <summary>
        /// Equals ImplicitPK | ImplicitIndex, so HasFlag of either is true for it.
        /// </summary>
        AllImplicit = 3,
        AutoIncPK = 4,
        FullTextSearch3 = 0x100,
        FullTextSearch4 = 0x200
    }

    public enum NotifyTableChangedAction
    {
        Insert,
        Update,
        Delete
    }

    [Flags]
    public enum SQLiteOpenFlags
    {
        ReadOnly = 1,
        ReadWrite = 2,
        Create = 4,
        NoMutex = 0x8000,
        FullMutex = 0x10000,
        SharedCache = 0x20000,
        PrivateCache = 0x40000,
        ProtectionComplete = 0x00100000,
        ProtectionCompleteUnlessOpen = 0x00200000,
        /// <summary>
        /// 0x00300000 holds both bits of the two values above, so compare protection values whole
        /// rather than with HasFlag.
        /// </summary>
        ProtectionCompleteUntilFirstUserAuthentication = 0x00300000,
        ProtectionNone = 0x00400000
    }
}
