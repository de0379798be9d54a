/*
 * Persists queued long operations in the LongOperation table. Save inserts or updates depending on
 * New and reads the database-assigned UniqueId back after an insert; Delete removes the row with
 * that UniqueId. BaseSqlRetrieve hands callers the select-all prefix to which they append their
 * own where clause.
 */
using System;
using Foundation;
using AppKit;
using SQLite;

namespace WELVAVIA.X
{
    public class LongOperationEntity
    {
        public UInt64 UniqueId;
        public LongOperationType Type;
        public String Parameter;
        public UInt64 TeamUniqueId;
        /// <summary>
        /// Stored as text exactly as given; nothing here formats or checks the date.
        /// </summary>
        public String InsertDate;

        public bool New;
        /// <summary>
        /// Ends in a space so a where clause can be appended directly.
        /// </summary>
        const string baseLongOperationRetrieve = "Select * From LongOperation ";

        public LongOperationEntity()
        {
            New = true;
        }

        ~LongOperationEntity()
        {
        }

        /// <summary>
        /// Type is written to the Operation column. On failure it returns false and New stays true,
        /// so the next call tries the insert again.
        /// </summary>
        public virtual Boolean Save()
        {
            String Sql = "";
            if (New)
                Sql = "Insert Into LongOperation (Operation, TeamUniqueId, Parameter, InsertDate) Values (" + 
                    ((int)Type).ToString() + ", " +
                    TeamUniqueId.ToString() + ", " +
                    "'" + Utilities.SqlFix(Parameter) + "', " +
                    "'" + Utilities.SqlFix(InsertDate) + "')";
            else
                Sql = "Update LongOperation Set Operation = " + ((int)Type).ToString() +
                        ", TeamUniqueId = " + TeamUniqueId.ToString() +
                        ", Parameter = '" + Utilities.SqlFix(Parameter) + "'" +
                        ", InsertDate = '" + Utilities.SqlFix(InsertDate) + "'" +
                      " Where UniqueId = " + UniqueId.ToString();

            var sqlcmd = new Query();
            sqlcmd.Execute(Sql);
            if (sqlcmd.GetErrno() != SQLite.SQLite3.Result.OK 
                && sqlcmd.GetErrno() != SQLite.SQLite3.Result.Row 
                && sqlcmd.GetErrno() != SQLite.SQLite3.Result.Done)
                return false;

            // The insert leaves the id to the database, so it is read back here; later Update and
            // Delete calls find the row by it.
            if (New)
                this.UniqueId = (UInt64)sqlcmd.LastInsertID<Int64>();
            New = false;

            return true;
        }
        /// <summary>
        /// The fields, including UniqueId and New, keep their values after the row is removed.
        /// </summary>
        public virtual Boolean Delete()
        {
            String Sql = "Delete From LongOperation" +
                         " Where UniqueId = " + UniqueId.ToString();

            var sqlcmd = new Query();
            sqlcmd.Execute(Sql);
            if (sqlcmd.GetErrno() != SQLite.SQLite3.Result.OK
                && sqlcmd.GetErrno() != SQLite.SQLite3.Result.Row
                && sqlcmd.GetErrno() != SQLite.SQLite3.Result.Done)
                return false;

            return true;
        }

        public static String BaseSqlRetrieve()
        {
            return baseLongOperationRetrieve;
        }
    }
}
